using System.Globalization;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.Setup;

/// <summary>Whether a connection check lets setup finish.</summary>
public static class ConnectionCheckGate
{
    /// <summary>
    /// True when the check ran and every item is fine or only warns. A skipped item blocks (the service was not ready,
    /// or there is no company), except an unmeasured clock and routing that the company's modules do not use.
    /// </summary>
    public static bool Passed(RunConnectionCheckResult? result) =>
        result is { Items.Count: > 0 } && result.Items.All(static i => i.Status is ConnectionCheckStatus.Ok or ConnectionCheckStatus.Warning
            || (i.Status == ConnectionCheckStatus.Skipped && i.Code is ConnectionCheckCodes.ClockSkew or ConnectionCheckCodes.RoutingSet));
}

/// <summary>The words of one connection-check line, from <see cref="UiStrings.Setup"/> (<c>Check_{code}</c>).</summary>
public static class ConnectionCheckText
{
    /// <summary>The line's title; <c>{0}</c> is the company, and a measured clock skew picks the <c>_Skew</c> form.</summary>
    public static string Title(ConnectionCheckItem item, CultureInfo culture, string? skew)
    {
        ArgumentNullException.ThrowIfNull(item);
        return skew is null
            ? UiStrings.Setup.Format("Check_" + item.Code, culture, item.CompanyId ?? string.Empty)
            : UiStrings.Setup.Format("Check_" + item.Code + "_Skew", culture, item.CompanyId ?? string.Empty, skew);
    }

    /// <summary>What to do about a line that is not fine; null for a passed or skipped one.</summary>
    public static string? Remedy(ConnectionCheckItem item, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Status is ConnectionCheckStatus.Ok or ConnectionCheckStatus.Skipped
            ? null
            : UiStrings.Setup.Get("Check_" + item.Code + "_Remedy", culture);
    }

    public static StatusTone Tone(ConnectionCheckItem item) => item.Status switch
    {
        ConnectionCheckStatus.Ok => StatusTone.Ok,
        ConnectionCheckStatus.Warning => StatusTone.Warning,
        ConnectionCheckStatus.Failed => StatusTone.Error,
        _ => StatusTone.Neutral,
    };
}
