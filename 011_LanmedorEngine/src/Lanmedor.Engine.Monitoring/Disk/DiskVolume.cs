namespace Lanmedor.Engine.Monitoring.Disk;

/// <summary>
/// One volume whose free space is monitored (§3.3.1).
/// </summary>
public enum DiskVolume
{
    /// <summary>
    /// These members have implicit values, so reordering them changes their numbers.
    /// </summary>
    Root,
    RpData,
}
