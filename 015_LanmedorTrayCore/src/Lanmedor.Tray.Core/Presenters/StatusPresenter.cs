using Lanmedor.Contracts.Settings;
using Lanmedor.Core.Disk;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.Presenters;

/// <summary>The status chips of the pages and the flyout, as <see cref="UiStrings.Shell"/> keys. Pure.</summary>
public static class StatusPresenter
{
    /// <summary>The connection chip.</summary>
    public static StatusText Chip(ServiceStatusKind status) => status switch
    {
        ServiceStatusKind.Connecting => new("Status_Connecting", StatusTone.Neutral),
        ServiceStatusKind.Unreachable => new("Status_Unreachable", StatusTone.Error),
        ServiceStatusKind.Degraded => new("Status_Degraded", StatusTone.Warning),
        _ => new("Status_Running", StatusTone.Ok),
    };

    /// <summary>The disk chip; neutral before a snapshot was read.</summary>
    public static StatusText Disk(GetStateResult? state) => state?.DiskLevel switch
    {
        null => new("Disk_Unknown", StatusTone.Neutral),
        DiskLevel.Critical => new("Disk_Critical", StatusTone.Error),
        DiskLevel.Warning => new("Disk_Warning", StatusTone.Warning),
        _ => new("Disk_Ok", StatusTone.Ok),
    };

    /// <summary>The server's host and port (no scheme, no path), or null when the address is unset or not an absolute URL.</summary>
    public static string? ServerHost(RpSettingsV1? settings) =>
        Uri.TryCreate(settings?.Server.BaseUrl, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
