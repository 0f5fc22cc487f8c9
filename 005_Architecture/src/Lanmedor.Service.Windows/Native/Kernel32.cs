/*
 * Declares the kernel32 calls and records for inspecting and changing a file through an open
 * handle rather than a path, and for reading a volume's free space. GetFileInformationByHandleEx
 * fills the records in place through a pointer, so their layout must match the native structures
 * field for field.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Lanmedor.Service.Windows.Native;

/// <summary>kernel32: handle-based file opens and queries, and the free space of a volume.</summary>
internal static unsafe class Kernel32
{
    /// <summary><c>FILE_ID_INFO</c>: the volume serial number and the 128-bit file id.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileIdInfo
    {
        /// <summary>
        /// The serial number and the 16-byte id together name one file on one volume, whatever path
        /// reached it.
        /// </summary>
        public ulong VolumeSerialNumber;
        /// <summary>
        /// A fixed buffer, so the class has to be unsafe.
        /// </summary>
        public fixed byte FileId[16];
    }

    /// <summary><c>FILE_ATTRIBUTE_TAG_INFO</c>: the attributes and the reparse tag.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileAttributeTagInfo
    {
        public uint FileAttributes;
        /// <summary>
        /// Has meaning only when FileAttributes carries the reparse-point flag.
        /// </summary>
        public uint ReparseTag;
    }

    /// <summary>
    /// On failure the returned handle is invalid rather than null, and the error code is read with
    /// Marshal.GetLastWin32Error because SetLastError is set.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool GetFileInformationByHandleEx(
        SafeFileHandle file,
        int fileInformationClass,
        void* fileInformation,
        uint bufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool SetFileInformationByHandle(
        SafeFileHandle file,
        int fileInformationClass,
        void* fileInformation,
        uint bufferSize);

    /// <summary>
    /// When the buffer is too small, the return is the size needed including the terminator. On
    /// success it is the path length without the terminator, and zero means failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint GetFinalPathNameByHandle(SafeFileHandle file, char* filePath, uint length, uint flags);

    /// <summary>
    /// The first value honours per-user quotas and can be less than the third, the volume's full
    /// free space.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool GetDiskFreeSpaceEx(
        string directoryName,
        out ulong freeBytesAvailableToCaller,
        out ulong totalNumberOfBytes,
        out ulong totalNumberOfFreeBytes);
}
