/*
 * Reads the running system's version through RtlGetVersion, which reports the actual build even
 * where the manifest-dependent version calls would not.
 */
using System.Runtime.InteropServices;

namespace Lanmedor.Service.Windows.Native;

/// <summary>ntdll: the running system's version record, suite mask included.</summary>
internal static class NtDll
{
    /// <summary><c>RTL_OSVERSIONINFOEXW</c>.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OsVersionInfoEx
    {
        /// <summary>
        /// Must hold the structure's size in bytes before the call.
        /// </summary>
        public uint Size;
        public uint MajorVersion;
        public uint MinorVersion;
        public uint BuildNumber;
        public uint PlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string CsdVersion;
        public ushort ServicePackMajor;
        public ushort ServicePackMinor;
        /// <summary>
        /// SuiteMask and ProductType tell editions apart and distinguish a server system from a
        /// workstation.
        /// </summary>
        public ushort SuiteMask;
        public byte ProductType;
        public byte Reserved;
    }

    /// <summary>Fills the record; <c>STATUS_SUCCESS</c> (0) on success.</summary>
    [DllImport("ntdll.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int RtlGetVersion(ref OsVersionInfoEx versionInfo);
}
