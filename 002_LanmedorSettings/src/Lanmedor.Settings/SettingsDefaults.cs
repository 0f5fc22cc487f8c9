using Lanmedor.Contracts.Settings;
using Lanmedor.Core.Disk;

namespace Lanmedor.Settings;

/// <summary>Built-in default settings values.</summary>
public static class SettingsDefaults
{
    /// <summary>Default scan interval in seconds.</summary>
    public const int ScanIntervalSeconds = 30;

    /// <summary>Default SSE company cap.</summary>
    public const int SseMaxCompanies = 10;

    /// <summary>Start of the default unattended-update window.</summary>
    public const string UpdateWindowStart = "22:00";

    /// <summary>End of the default unattended-update window (may cross midnight).</summary>
    public const string UpdateWindowEnd = "05:00";

    /// <summary>A blank settings snapshot: server and portal URLs set, no root, companies or routing.</summary>
    public static RpSettingsV1 Create(string serverBaseUrl, string portalUrl, bool updateEnabled = false) => new()
    {
        SettingsVersion = 0,
        Root = null,
        PendingRoot = null,
        Server = new ServerSettingsV1 { BaseUrl = serverBaseUrl, PortalUrl = portalUrl },
        Companies = [],
        Routing = [],
        ScanIntervalSeconds = ScanIntervalSeconds,
        RetryCap = 340,
        SseMaxCompanies = SseMaxCompanies,
        Disk = new DiskSettingsV1
        {
            WarningPercent = DiskThresholds.Default.WarningPercent,
            WarningBytes = DiskThresholds.Default.WarningBytes,
            CriticalPercent = DiskThresholds.Default.CriticalPercent,
            CriticalBytes = DiskThresholds.Default.CriticalBytes,
        },
        Update = new UpdateSettingsV1
        {
            Enabled = updateEnabled,
            WindowStart = UpdateWindowStart,
            WindowEnd = UpdateWindowEnd,
        },
    };
}
