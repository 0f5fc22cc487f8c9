using Lanmedor.Core;
using Lanmedor.Core.Disk;

namespace Lanmedor.Engine.Monitoring.Disk;

/// <summary>
/// A measurement of one Rp volume against the fixed disk thresholds.
///
/// Kept as its own type rather than a pair of loose fields because health.json carries the free
/// space and the level together — asking a caller to stitch them back together is how the two
/// drift apart.
/// </summary>
public sealed record DiskCheck(
    DiskVolume Volume,
    DiskLevel Level,
    long FreeBytes,
    double FreePercent,
    DateTimeOffset MeasuredAtUtc);

/// <summary>The root volume and the Rp data volume, measured together.</summary>
public sealed record DiskSnapshot(DiskCheck Root, DiskCheck RpData)
{
    /// <summary>
    /// This takes the larger underlying value, so it yields the worse level only while the enum's
    /// values rise with severity (Ok below Warning below Critical).
    /// </summary>
    public DiskLevel WorstLevel => (DiskLevel)Math.Max((int)Root.Level, (int)RpData.Level);
}

/// <summary>
/// Reads Rp's two volumes through <see cref="IVolumeInfo"/> and judges them against fixed
/// thresholds.
/// </summary>
public sealed class DiskMonitor
{
    private readonly IVolumeInfo _volumeInfo;
    private readonly DiskThresholds _thresholds;
    private readonly TimeProvider _time;

    /// <summary>
    /// All three collaborators are required; a null one throws here rather than on the first check.
    /// </summary>
    public DiskMonitor(IVolumeInfo volumeInfo, DiskThresholds thresholds, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(volumeInfo);
        ArgumentNullException.ThrowIfNull(thresholds);
        ArgumentNullException.ThrowIfNull(time);

        _volumeInfo = volumeInfo;
        _thresholds = thresholds;
        _time = time;
    }

    public DiskThresholds Thresholds => _thresholds;

    /// <summary>Measures the volume <paramref name="path"/> sits on and judges it.</summary>
    /// <returns>The free space, its percentage and the resulting level, timestamped now.</returns>
    public DiskCheck Check(DiskVolume volume, string path)
    {
        // A null or empty path throws before the volume is read.
        ArgumentException.ThrowIfNullOrEmpty(path);

        // The level, free bytes and percentage all come from this one reading, so the three always
        // describe the same moment. Each call reads its own timestamp, so the two checks in a
        // snapshot can differ slightly.
        var space = _volumeInfo.GetSpace(path);
        return new DiskCheck(
            volume,
            _thresholds.Evaluate(space),
            space.AvailableBytes,
            DiskThresholds.FreePercent(space),
            _time.GetUtcNow());
    }

    /// <summary>Checks both volumes and returns them together, ready for <c>health.json</c>.</summary>
    public DiskSnapshot CheckBoth(string rootPath, string dataRootPath) =>
        new(Check(DiskVolume.Root, rootPath), Check(DiskVolume.RpData, dataRootPath));

    /// <summary>
    /// The wire contract's name for a level.
    ///
    /// The two enums are kept apart, so the compiler does not connect them and this does it by
    /// hand, exhaustively.
    /// </summary>
    public static Lanmedor.Contracts.DiskLevel ToWire(DiskLevel level) => level switch
    {
        DiskLevel.Ok => Lanmedor.Contracts.DiskLevel.Ok,
        DiskLevel.Warning => Lanmedor.Contracts.DiskLevel.Warning,
        DiskLevel.Critical => Lanmedor.Contracts.DiskLevel.Critical,
        _ => throw new ArgumentOutOfRangeException(nameof(level), level, null),
    };

    /// <summary>Renders a check as the nested volume object <c>health.json</c> wants.</summary>
    public static Lanmedor.Contracts.HealthVolumeV1 ToHealth(DiskCheck check) => new()
    {
        FreeBytes = check.FreeBytes,
        FreePercent = check.FreePercent,
        DiskLevel = ToWire(check.Level),
        MeasuredAtUtc = check.MeasuredAtUtc,
    };
}
