namespace Lanmedor.Core.Disk;

/// <summary>How full a volume is, in order: a larger value is worse.</summary>
public enum DiskLevel
{
    Ok,
    Warning,
    Critical,
}

/// <summary>The free-space thresholds a volume is judged by. A volume is below a threshold
/// when its free share or its free bytes is below it. The percents are fractions (0.05 = 5%),
/// as in settings.json.</summary>
public sealed record DiskThresholds
{
    /// <summary>The thresholds a new installation starts with.</summary>
    public static DiskThresholds Default { get; } = new()
    {
        WarningPercent = 0.10,
        WarningBytes = 5L * 1024 * 1024 * 1024,
        CriticalPercent = 0.05,
        CriticalBytes = 1L * 1024 * 1024 * 1024,
    };

    public required double WarningPercent { get; init; }

    public required long WarningBytes { get; init; }

    public required double CriticalPercent { get; init; }

    public required long CriticalBytes { get; init; }

    /// <summary>The level of a volume with <paramref name="space"/>.</summary>
    public DiskLevel Evaluate(VolumeSpace space)
    {
        var share = FreePercent(space) / 100;
        if (share < CriticalPercent || space.AvailableBytes < CriticalBytes)
        {
            return DiskLevel.Critical;
        }

        return share < WarningPercent || space.AvailableBytes < WarningBytes ? DiskLevel.Warning : DiskLevel.Ok;
    }

    /// <summary>The free share of the volume, 0 to 100; an empty-sized volume has none.</summary>
    public static double FreePercent(VolumeSpace space) =>
        space.TotalBytes <= 0 ? 0 : Math.Clamp(100.0 * space.AvailableBytes / space.TotalBytes, 0, 100);

    /// <summary>The reason code of a level; none for <see cref="DiskLevel.Ok"/>.</summary>
    public static string? ReasonCode(DiskLevel level) => level switch
    {
        DiskLevel.Warning => "disk_space_low",
        DiskLevel.Critical => "disk_space_critical",
        _ => null,
    };
}
