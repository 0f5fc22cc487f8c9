using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Lanmedor.Service.Windows.Native;

/// <summary>
/// Starting a process in a user's session: the session user's primary token, that user's
/// environment block, and <c>CreateProcessAsUser</c>.
/// </summary>
internal static class TrayLaunchNative
{
    /// <summary><c>CREATE_UNICODE_ENVIRONMENT</c>.</summary>
    public const uint CreateUnicodeEnvironment = 0x0000_0400;

    /// <summary><c>STARTUPINFOW</c>; only the size and the desktop are set here.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StartupInfo
    {
        public uint Size;
        public IntPtr Reserved;
        public IntPtr Desktop;
        public IntPtr Title;
        public uint X;
        public uint Y;
        public uint XSize;
        public uint YSize;
        public uint XCountChars;
        public uint YCountChars;
        public uint FillAttribute;
        public uint Flags;
        public ushort ShowWindow;
        public ushort Reserved2Size;
        public IntPtr Reserved2;
        public IntPtr StdInput;
        public IntPtr StdOutput;
        public IntPtr StdError;
    }

    /// <summary><c>PROCESS_INFORMATION</c>: the caller closes both handles.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        public IntPtr Process;
        public IntPtr Thread;
        public uint ProcessId;
        public uint ThreadId;
    }

    /// <summary>The primary token of the user logged on at a session; needs LocalSystem.</summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool DestroyEnvironmentBlock(IntPtr environment);

    /// <summary>
    /// <c>CreateProcessAsUserW</c>; <paramref name="commandLine"/> points at writable memory, as
    /// the call may change it in place.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool CreateProcessAsUser(
        SafeAccessTokenHandle token,
        string applicationName,
        IntPtr commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        IntPtr environment,
        string currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);
}
