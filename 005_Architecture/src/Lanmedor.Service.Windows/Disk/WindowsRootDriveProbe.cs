/*
 * Asks Windows for the drive type of a letter's root directory and sorts the result into local,
 * remote or unknown. Classify builds the root path and Map does the sorting on its own, so Map can
 * be exercised without a drive.
 */
using System.Runtime.InteropServices;
using Lanmedor.Settings;

namespace Lanmedor.Service.Windows.Disk;

/// <summary>
/// GetDriveType over a drive letter's root: removable, fixed, optical and RAM drives are local,
/// network drives remote, and everything else unknown.
/// </summary>
public sealed partial class WindowsRootDriveProbe : IRootDriveProbe
{
    /// <summary>
    /// Return values of GetDriveType. No-root-dir means the root path is not valid.
    /// </summary>
    private const uint DriveUnknown = 0;
    private const uint DriveNoRootDir = 1;
    private const uint DriveRemovable = 2;
    private const uint DriveFixed = 3;
    private const uint DriveRemote = 4;
    private const uint DriveCdRom = 5;
    private const uint DriveRamDisk = 6;

    [LibraryImport("kernel32.dll", EntryPoint = "GetDriveTypeW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial uint GetDriveType(string rootPathName);

    public RootDriveKind Classify(char driveLetter)
    {
        // Only ASCII A–Z in either case is accepted. Digits and accented letters throw.
        if (!char.IsAsciiLetter(driveLetter))
            throw new ArgumentOutOfRangeException(nameof(driveLetter), "A drive letter A–Z is required.");

        // For example, 'c' becomes "C:\" before the native call.
        return Map(GetDriveType(char.ToUpperInvariant(driveLetter) + @":\"));
    }

    public static RootDriveKind Map(uint driveType) => driveType switch
    {
        DriveRemovable or DriveFixed or DriveCdRom or DriveRamDisk => RootDriveKind.Local,
        DriveRemote => RootDriveKind.Remote,
        DriveUnknown or DriveNoRootDir => RootDriveKind.Unknown,
        _ => RootDriveKind.Unknown,
    };
}
