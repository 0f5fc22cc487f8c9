using System.Runtime.InteropServices;

namespace Lanmedor.Service.Windows.Native;

/// <summary>wtsapi32: one piece of a session's information.</summary>
internal static class WtsApi32
{
    /// <summary>
    /// Reads a <c>WTS_INFO_CLASS</c> of a session on <paramref name="server"/> (zero: this
    /// machine) into a buffer that <see cref="WTSFreeMemory"/> releases.
    /// </summary>
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool WTSQuerySessionInformation(
        IntPtr server,
        uint sessionId,
        int infoClass,
        out IntPtr buffer,
        out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern void WTSFreeMemory(IntPtr memory);
}
