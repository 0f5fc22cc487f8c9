/*
 * Turns a path on a mapped drive letter into its UNC form by calling WNetGetUniversalName, and
 * enlarges the unmanaged buffer when the call asks for more room. A path without a drive letter,
 * and any failure, gives null.
 */
using System.Runtime.InteropServices;
using Lanmedor.Tray.Core.Setup;

namespace Lanmedor.Tray;

/// <summary>Resolves a mapped drive-letter path to its UNC form through the Windows networking API.</summary>
internal sealed partial class WindowsUniversalNameResolver : IUniversalNameResolver
{
    private const int UniversalNameInfoLevel = 1;
    private const int NoError = 0;
    private const int ErrorMoreData = 234;
    private const int InitialBufferBytes = 1024;
    private const int MaxBufferBytes = 65536;

    public static readonly WindowsUniversalNameResolver Instance = new();

    private WindowsUniversalNameResolver()
    {
    }

    /// <summary>Returns the universal name of a drive-letter path, or null when it has none.</summary>
    public string? TryGetUniversalName(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!MappedDrivePath.IsDriveLetterPath(path))
        {
            return null;
        }

        // The buffer starts at 1024 bytes and grows to the size the call reports; a request above
        // 65536 ends the loop with null.
        var size = InitialBufferBytes;
        while (size <= MaxBufferBytes)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                var needed = size;
                var result = WNetGetUniversalName(path, UniversalNameInfoLevel, buffer, ref needed);
                if (result == NoError)
                {
                    // At info level 1 the buffer begins with a pointer to the UNC string stored
                    // inside that same buffer, so the string is read before the buffer is freed.
                    var name = Marshal.ReadIntPtr(buffer);
                    return name == 0 ? null : Marshal.PtrToStringUni(name);
                }

                // Any other error, or a more-data reply asking for no more than the current size,
                // returns null instead of retrying.
                if (result != ErrorMoreData || needed <= size)
                {
                    return null;
                }

                size = needed;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return null;
    }

    [LibraryImport("mpr.dll", EntryPoint = "WNetGetUniversalNameW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int WNetGetUniversalName(string localPath, int infoLevel, nint buffer, ref int bufferSize);
}
