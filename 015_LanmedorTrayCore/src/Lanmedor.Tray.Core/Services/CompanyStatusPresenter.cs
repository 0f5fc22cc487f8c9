using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// Pure projection from the service snapshot to what the tray shows. Unknown causes stay explicit
/// instead of being upgraded into a reassuring diagnosis.
/// </summary>
public static class CompanyStatusPresenter
{
    /// <summary>
    /// One <see cref="CompanyStatusRow"/> per company the caller itself sees. The tray never
    /// aggregates another session's state into its own colour.
    /// </summary>
    public static IReadOnlyList<CompanyStatusRow> Rows(GetStateResult? state) =>
        state is null
            ? []
            : [.. state.Companies.Select(Row)];

    /// <summary>One glanceable, sanitised row for a single company.</summary>
    public static CompanyStatusRow Row(CompanyLaneSnapshot company)
    {
        ArgumentNullException.ThrowIfNull(company);
        // Outbound is tested before inbound, so both flags set always gives the combined key. Any
        // paused lane makes the tone Error, and only two running lanes give Company_Ok.
        var summary = (company.OutboundPaused, company.InboundPaused) switch
        {
            (true, true) => new StatusText("Lane_BothPaused", StatusTone.Error),
            (true, _) => new StatusText("Lane_OutboundPaused", StatusTone.Error),
            (_, true) => new StatusText("Lane_InboundPaused", StatusTone.Error),
            _ => new StatusText("Company_Ok", StatusTone.Ok),
        };
        // Sandbox comes from the mode alone, apart from the pause flags; PauseCode passes through
        // unchanged and may be null.
        return new CompanyStatusRow(
            company.CompanyId,
            company.Mode == Lanmedor.Contracts.CompanyMode.Sandbox,
            company.OutboundPaused,
            company.InboundPaused,
            summary,
            company.PauseCode);
    }
}
