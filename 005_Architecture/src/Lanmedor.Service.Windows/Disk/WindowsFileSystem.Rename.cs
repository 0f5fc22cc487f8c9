using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Lanmedor.Service.Windows.Native;

namespace Lanmedor.Service.Windows.Disk;

public sealed partial class WindowsFileSystem
{
    private const int FileRenameInfoClass = 3;

    /// <summary>
    /// Renames the open file by handle (<c>FILE_RENAME_INFO</c>): to <paramref name="name"/> inside
    /// the folder behind <paramref name="folder"/>, or, with no folder, to the NT path
    /// <paramref name="name"/> names.
    /// </summary>
    private static unsafe void Rename(SafeFileHandle file, SafeFileHandle? folder, string name, bool overwrite)
    {
        // FILE_RENAME_INFO: the replace flag, the root directory handle at pointer alignment,
        // the name's length in bytes, then the name itself.
        var rootOffset = IntPtr.Size;
        // On 64-bit the flag sits at 0, the root at 8, the length at 16 and the name at 20; on
        // 32-bit they sit at 0, 4, 8 and 12.
        var lengthOffset = 2 * IntPtr.Size;
        var nameOffset = lengthOffset + sizeof(uint);
        var nameBytes = name.Length * sizeof(char);
        // One extra char leaves a zero terminator after the name. For example, "a.txt" on 64-bit
        // needs 20 + 10 + 2 = 32 bytes.
        var size = nameOffset + nameBytes + sizeof(char);

        // The buffer is zeroed, so the root handle stays null when no folder is given.
        var buffer = (byte*)NativeMemory.AllocZeroed((nuint)size);
        var addedReference = false;
        try
        {
            *(uint*)buffer = overwrite ? 1u : 0u;
            if (folder is not null)
            {
                // This holds the folder handle open while its raw value sits in the buffer. It is
                // released below only if the reference was taken.
                folder.DangerousAddRef(ref addedReference);
                *(nint*)(buffer + rootOffset) = folder.DangerousGetHandle();
            }

            *(uint*)(buffer + lengthOffset) = (uint)nameBytes;
            name.AsSpan().CopyTo(new Span<char>(buffer + nameOffset, name.Length));

            if (!Kernel32.SetFileInformationByHandle(file, FileRenameInfoClass, buffer, (uint)size))
                throw Fault(Marshal.GetLastPInvokeError());
        }
        finally
        {
            if (addedReference)
                folder!.DangerousRelease();

            NativeMemory.Free(buffer);
        }
    }
}
