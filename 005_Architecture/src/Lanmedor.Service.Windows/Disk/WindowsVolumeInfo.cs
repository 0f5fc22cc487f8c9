using System.ComponentModel;
using System.Runtime.InteropServices;
using Lanmedor.Core;
using Lanmedor.Service.Windows.Native;

namespace Lanmedor.Service.Windows.Disk;

/// <summary>
/// The free bytes of the volume a path lies on, as the service may use them: quotas are against
/// what the calling account can allocate, not what the drive reports free.
/// </summary>
public sealed class WindowsVolumeInfo : IVolumeInfo
{
    public VolumeSpace GetSpace(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // For "D:\data\new\x" where only "D:\data" exists, "D:\data" is queried.
        var directory = NearestExistingDirectory(Path.GetFullPath(path));
        // The directory is passed with a trailing separator, e.g. "D:\data" becomes "D:\data\".
        var root = Path.EndsInDirectorySeparator(directory) ? directory : directory + Path.DirectorySeparatorChar;

        // The first output is what the calling account may allocate, quotas applied. The drive's
        // total free bytes are discarded.
        if (!Kernel32.GetDiskFreeSpaceEx(root, out var available, out var total, out _))
            throw new Win32Exception(Marshal.GetLastPInvokeError());

        return new VolumeSpace(ToLong(available), ToLong(total));
    }

    /// <summary>
    /// A data root that does not exist yet reports the volume it will live on, not the one the
    /// query fails on.
    /// </summary>
    private static string NearestExistingDirectory(string full)
    {
        var current = full;

        while (!Directory.Exists(current))
        {
            var parent = Path.GetDirectoryName(current);

            // When no ancestor exists, the original path is returned and the query below then
            // fails on it.
            if (string.IsNullOrEmpty(parent))
                return full;

            current = parent;
        }

        return current;
    }

    /// <summary>
    /// Values above long.MaxValue are clamped rather than wrapping negative.
    /// </summary>
    private static long ToLong(ulong value) => value > long.MaxValue ? long.MaxValue : (long)value;
}
