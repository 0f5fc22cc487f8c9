using Lanmedor.Core;

namespace Lanmedor.Engine;

/// <summary>Volume space via <see cref="DriveInfo" />; the configured data root is a drive root in every real deployment.</summary>
public sealed class DriveInfoVolumeInfo : IVolumeInfo
{
    public VolumeSpace GetSpace(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        string full = Path.GetFullPath(path);
        DriveInfo drive = DriveInfo.GetDrives()
                              .Where(d => full.StartsWith(d.Name, StringComparison.Ordinal))
                              .MaxBy(d => d.Name.Length)
                          ?? new DriveInfo(Path.GetPathRoot(full) ?? full);
        return new VolumeSpace(drive.AvailableFreeSpace, drive.TotalSize);
    }
}
