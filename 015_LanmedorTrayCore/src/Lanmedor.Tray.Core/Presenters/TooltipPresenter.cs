namespace Lanmedor.Tray.Core.Presenters;

using Lanmedor.Contracts;
using Lanmedor.Ipc;
using Lanmedor.Settings;

/// <summary>Counts for the tray tooltip.</summary>
public sealed record TooltipCounts(
    int Total,
    int Ok,
    int Paused,
    int TestMode);

/// <summary>
/// Decides which count can honestly be reported.
///
/// The tooltip keeps Paused separate from Error: one pause is not the same as a failing device.
/// Disk messages stay out of the tooltip; the dialog and notifications carry them.
/// </summary>
public static class TooltipPresenter
{
    public static TooltipCounts Summarize(GetStateResult state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var companies = state.Companies;
        var paused = companies.Count(static c => c.OutboundPaused || c.InboundPaused);
        var testMode = companies.Count(static c => c.Mode == CompanyMode.Sandbox);
        return new TooltipCounts(companies.Count, companies.Count - paused, paused, testMode);
    }
}
