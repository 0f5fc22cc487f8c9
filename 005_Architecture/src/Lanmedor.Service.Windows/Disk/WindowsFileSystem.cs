/*
 * Forwards every portable operation to a PhysicalFileSystem and adds a rename confined to allowed
 * roots that works on raw Win32 handles. MoveConfined resolves each allowed root to its final
 * path, opens the source and the destination folder without following reparse points, checks their
 * attributes and final paths against the roots, then renames either relative to the folder handle
 * or, on a UNC path, by NT path followed by a reopen that checks identity and landing. Open,
 * Attributes, FinalPath and FileIdentity wrap the native calls and turn Win32 errors into .NET
 * exceptions through Fault.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Lanmedor.Core;
using Lanmedor.Service.Windows.Native;

namespace Lanmedor.Service.Windows.Disk;

/// <summary>
/// The service's file façade on Windows: the portable file system for streaming, durable writes
/// and plain moves, plus a rename confined to allowed roots that runs by handle.
/// </summary>
public sealed partial class WindowsFileSystem : IRpFileSystem
{
    /// <summary>
    /// Every exception raised here carries this one message and no path. The Win32 code survives
    /// only in the HResult of the generic IOException.
    /// </summary>
    private const string FaultMessage = "A file of the ERP tree or the RP data root could not be renamed.";
    /// <summary>
    /// ToNativePath leaves a full path unprefixed only while it is shorter than MaxPath - 12, that
    /// is 248 characters.
    /// </summary>
    private const int MaxPath = 260;

    /// <summary>
    /// Access rights, share modes, creation disposition, flags and attribute bits for CreateFile
    /// and for the results of GetFileInformationByHandleEx, named after their Win32 counterparts.
    /// </summary>
    private const uint FileTraverse = 0x0000_0020;
    private const uint FileReadAttributes = 0x0000_0080;
    private const uint DeleteAccess = 0x0001_0000;
    private const uint SynchronizeAccess = 0x0010_0000;
    private const uint ShareReadWrite = 0x1 | 0x2;
    private const uint ShareAll = 0x1 | 0x2 | 0x4;
    private const uint OpenExisting = 3;
    private const uint FlagOpenReparsePoint = 0x0020_0000;
    private const uint FlagBackupSemantics = 0x0200_0000;
    private const uint AttributeDirectory = 0x10;
    private const uint AttributeReparsePoint = 0x400;
    /// <summary>
    /// Information classes for GetFileInformationByHandleEx. They select the attribute-and-tag
    /// record and the volume-plus-128-bit file id record.
    /// </summary>
    private const int FileAttributeTagInfoClass = 9;
    private const int FileIdInfoClass = 18;
    /// <summary>
    /// Flags for GetFinalPathNameByHandle, asking for the normalized name with a drive letter
    /// rather than a volume GUID path.
    /// </summary>
    private const uint FileNameNormalized = 0;
    private const uint VolumeNameDos = 0;
    /// <summary>
    /// The Win32 error codes that Fault turns into specific exception types. Any other code becomes
    /// an IOException.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;

    /// <summary>
    /// Every member except MoveConfined and Landed delegates to this instance.
    /// </summary>
    private readonly PhysicalFileSystem _inner = new();

    public bool FileExists(string path) => _inner.FileExists(path);

    public bool DirectoryExists(string path) => _inner.DirectoryExists(path);

    public void CreateDirectory(string path) => _inner.CreateDirectory(path);

    public IReadOnlyList<string> ListFiles(string directory) => _inner.ListFiles(directory);

    public IReadOnlyList<string> ListDirectories(string directory) => _inner.ListDirectories(directory);

    public long GetFileLength(string path) => _inner.GetFileLength(path);

    public DateTimeOffset GetLastWriteTimeUtc(string path) => _inner.GetLastWriteTimeUtc(path);

    public bool IsReparsePoint(string path) => _inner.IsReparsePoint(path);

    public Stream OpenRead(string path) => _inner.OpenRead(path);

    public Task<byte[]> ReadAllBytesAsync(string path, long maxBytes, CancellationToken cancellationToken)
        => _inner.ReadAllBytesAsync(path, maxBytes, cancellationToken);

    public Task<byte[]> ReadAllBytesSharedAsync(string path, long maxBytes, CancellationToken cancellationToken)
        => _inner.ReadAllBytesSharedAsync(path, maxBytes, cancellationToken);

    public Task WriteDurableAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
        => _inner.WriteDurableAsync(path, content, cancellationToken);

    public void Move(string source, string destination, bool overwrite) => _inner.Move(source, destination, overwrite);

    public void DeleteFile(string path) => _inner.DeleteFile(path);

    public void DeleteEmptyDirectory(string path) => _inner.DeleteEmptyDirectory(path);

    /// <summary>
    /// A rename confined to the allowed roots: the source is opened without following reparse
    /// points and must be a file whose final path lies under a root, the destination folder must
    /// be a directory, not a reparse point, whose final path lies under or at a root. On a share
    /// the landing is checked after the rename; locally the rename runs relative to the folder
    /// handle.
    /// </summary>
    public void MoveConfined(string source, string destination, bool overwrite, IReadOnlyList<string> allowedRoots)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentException.ThrowIfNullOrEmpty(destination);
        ArgumentNullException.ThrowIfNull(allowedRoots);

        // A destination with no file name part has an empty name. For example, "C:\" gives an
        // empty name and is rejected just below.
        var full = Path.GetFullPath(destination);
        var name = Path.GetFileName(full);
        var folder = Path.GetDirectoryName(full);

        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(folder))
            throw new IOException(FaultMessage);

        // Each root is resolved through its own handle before the source is touched, so later
        // comparisons are final path against final path. A root that cannot be opened throws here.
        var resolvedRoots = allowedRoots.Select(ResolvedRoot).ToList();

        // Delete access is what a rename by handle needs. FlagOpenReparsePoint opens a link itself
        // rather than its target, so the attribute checks below see the link.
        using var file = Open(source, DeleteAccess | SynchronizeAccess | FileReadAttributes, ShareAll, FlagOpenReparsePoint);
        var fileAttributes = Attributes(file);

        if ((fileAttributes & AttributeReparsePoint) != 0)
            throw new ReparsePointRefusedException();

        // A directory source is refused even when it lies inside a root.
        if ((fileAttributes & AttributeDirectory) != 0)
            throw new UnauthorizedAccessException(FaultMessage);

        var resolvedSource = FinalPath(file);

        // With allowEqual false the source must lie strictly inside a root and can never be a root
        // itself.
        if (!IsUnder(resolvedSource, resolvedRoots, allowEqual: false))
            throw new ReparsePointRefusedException();

        // The folder is opened for its attributes and traversal only.
        using var folderHandle = Open(folder, FileReadAttributes | FileTraverse | SynchronizeAccess, ShareReadWrite, FlagOpenReparsePoint | FlagBackupSemantics);
        // BackupSemantics is needed to open a directory at all. The folder's attributes and final
        // path come from the same handle that a local rename is later made relative to.
        var folderAttributes = Attributes(folderHandle);
        var resolvedFolder = FinalPath(folderHandle);

        // The folder may equal a root. For example, with root D:\Data and destination
        // D:\Data\a.txt, the folder D:\Data passes.
        if ((folderAttributes & AttributeReparsePoint) != 0 || !IsUnder(resolvedFolder, resolvedRoots, allowEqual: true))
            throw new ReparsePointRefusedException();

        if ((folderAttributes & AttributeDirectory) == 0)
            throw new DirectoryNotFoundException(FaultMessage);

        // IsRemote reads the final paths, so the share route is taken whenever either side
        // resolves to a \\server path.
        if (IsRemote(resolvedSource) || IsRemote(resolvedFolder))
            RenameOnShare(file, resolvedFolder, name, overwrite, resolvedRoots);
        else
            Rename(file, folderHandle, name, overwrite);
    }

    /// <summary>
    /// Whether the moved file's final path lies under a resolved root and is exactly the name
    /// built under the folder's final path.
    /// </summary>
    public static bool Landed(string moved, string folderFinal, string name, IReadOnlyList<string> resolvedRoots)
    {
        ArgumentNullException.ThrowIfNull(moved);
        ArgumentNullException.ThrowIfNull(folderFinal);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(resolvedRoots);

        // A match needs both conditions. The path must be strictly under a root, and it must equal
        // folder plus name ignoring case, with a trailing separator on the folder trimmed first.
        return IsUnder(moved, resolvedRoots, allowEqual: false)
            && string.Equals(moved, Path.Join(Path.TrimEndingDirectorySeparator(folderFinal), name), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FinalPath has already rewritten \\?\UNC\ to \\, so a plain double-backslash prefix marks a
    /// share.
    /// </summary>
    private static bool IsRemote(string resolvedPath) => resolvedPath.StartsWith(@"\\", StringComparison.Ordinal);

    /// <remarks>
    /// On a share the rename runs first, against the name built under the folder's final path;
    /// the moved file is then reopened and must not be a reparse point, must be the same file,
    /// and must have landed under the folder. Any failure is reported as a confinement violation.
    /// </remarks>
    private static void RenameOnShare(SafeFileHandle file, string folderFinal, string name, bool overwrite, IReadOnlyList<string> roots)
    {
        // The identity is taken before the rename so the reopened file can be compared against it
        // afterwards.
        var identity = FileIdentity(file);
        var nameBuilt = Path.Join(Path.TrimEndingDirectorySeparator(folderFinal), name);

        Rename(file, null, @"\??\UNC\" + nameBuilt[2..], overwrite);

        SafeFileHandle moved;

        try
        {
            // Reopened by the built name without following reparse points. What this opens is the
            // object the rename produced, not whatever the name might link to.
            moved = Open(nameBuilt, SynchronizeAccess | FileReadAttributes, ShareAll, FlagOpenReparsePoint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file has already been renamed at this point. A failure to reopen it is reported
            // as a confinement violation, with the cause kept as the inner exception.
            throw new UncConfinementViolationException("A rename on a network share resolved outside the folder it was checked against; the operation was stopped.", ex);
        }

        using (moved)
        {
            // All three checks must pass: the moved file is not a reparse point, has the same
            // volume and file id, and its final path is exactly the built name under a root.
            if ((Attributes(moved) & AttributeReparsePoint) != 0 || !SameFile(identity, FileIdentity(moved)) || !Landed(FinalPath(moved), folderFinal, name, roots))
                throw new UncConfinementViolationException();
        }
    }

    private static unsafe Kernel32.FileIdInfo FileIdentity(SafeFileHandle handle)
    {
        Kernel32.FileIdInfo info;

        // Fills a FileIdInfo from the handle, or throws the mapped fault.
        if (!Kernel32.GetFileInformationByHandleEx(handle, FileIdInfoClass, &info, (uint)sizeof(Kernel32.FileIdInfo)))
            throw Fault(Marshal.GetLastPInvokeError());

        return info;
    }

    /// <summary>
    /// Two handles name the same file only when both the volume serial number and all 16 bytes of
    /// the file id match.
    /// </summary>
    private static unsafe bool SameFile(Kernel32.FileIdInfo a, Kernel32.FileIdInfo b)
        => a.VolumeSerialNumber == b.VolumeSerialNumber
        && new ReadOnlySpan<byte>(a.FileId, 16).SequenceEqual(new ReadOnlySpan<byte>(b.FileId, 16));

    private static string ResolvedRoot(string root)
    {
        // The trailing separator is trimmed before opening. The returned path is the root with
        // links resolved and the \\?\ prefix stripped.
        using var handle = Open(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), FileReadAttributes | SynchronizeAccess, ShareAll, FlagOpenReparsePoint | FlagBackupSemantics);
        return FinalPath(handle);
    }

    private static SafeFileHandle Open(string path, uint access, uint share, uint flags)
    {
        // OpenExisting means this never creates anything. A missing path fails with error 2 or 3.
        var handle = Kernel32.CreateFile(
            ToNativePath(path),
            access,
            share,
            IntPtr.Zero,
            OpenExisting,
            flags,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            // The error is read before Dispose so that no later call can replace it.
            var error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw Fault(error);
        }

        return handle;
    }

    private static unsafe uint Attributes(SafeFileHandle handle)
    {
        Kernel32.FileAttributeTagInfo info;

        if (!Kernel32.GetFileInformationByHandleEx(handle, FileAttributeTagInfoClass, &info, (uint)sizeof(Kernel32.FileAttributeTagInfo)))
            throw Fault(Marshal.GetLastPInvokeError());

        return info.FileAttributes;
    }

    private static unsafe string FinalPath(SafeFileHandle handle)
    {
        // Starts at 512 characters and grows only when the API reports a longer name.
        var buffer = new char[512];

        while (true)
        {
            uint length;

            fixed (char* first = buffer)
                length = Kernel32.GetFinalPathNameByHandle(handle, first, (uint)buffer.Length, FileNameNormalized | VolumeNameDos);

            if (length == 0)
                throw Fault(Marshal.GetLastPInvokeError());

            // When the buffer is too short, the API returns the size it needs including the
            // terminator. The loop retries once with exactly that size.
            if (length >= buffer.Length)
            {
                buffer = new char[length];
                continue;
            }

            var path = new string(buffer, 0, (int)length);

            // The long-path prefixes are stripped. "\\?\UNC\srv\share\x" becomes "\\srv\share\x",
            // "\\?\C:\a" becomes "C:\a", and anything else is returned unchanged.
            return path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
                ? @"\\" + path[8..]
                : path.StartsWith(@"\\?\", StringComparison.Ordinal)
                    ? path[4..]
                    : path;
        }
    }

    private static bool IsUnder(string path, IReadOnlyList<string> roots, bool allowEqual)
        => roots.Any(root =>
        {
            // Builds a prefix ending in one separator. "D:\Data\" trims to "D:\Data" and gains
            // "\", while "C:\" keeps its separator because trimming leaves a drive root alone.
            var prefix = Path.EndsInDirectorySeparator(Path.TrimEndingDirectorySeparator(root))
                ? Path.TrimEndingDirectorySeparator(root)
                : Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;

            // The separator in the prefix stops "D:\DataX\a" from matching root D:\Data. The
            // length test demands at least one character after the prefix, so the root itself
            // passes only through allowEqual.
            return (allowEqual && string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
                || (path.Length > prefix.Length && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        });

    private static string ToNativePath(string path)
    {
        var full = Path.GetFullPath(path);

        // Short paths and already prefixed paths pass through. Longer ones gain \\?\, or \\?\UNC\
        // in place of the leading \\ for a share.
        return full.Length < MaxPath - 12 || full.StartsWith(@"\\?\", StringComparison.Ordinal)
            ? full
            : full.StartsWith(@"\\", StringComparison.Ordinal)
                ? @"\\?\UNC\" + full[2..]
                : @"\\?\" + full;
    }

    /// <summary>
    /// Three codes map to specific types. Any other error becomes an IOException whose HResult puts
    /// the low 16 bits of the Win32 code under 0x80070000, the Win32 facility.
    /// </summary>
    private static Exception Fault(int error) => error switch
    {
        ErrorFileNotFound => new FileNotFoundException(FaultMessage),
        ErrorPathNotFound => new DirectoryNotFoundException(FaultMessage),
        ErrorAccessDenied => new UnauthorizedAccessException(FaultMessage),
        _ => new IOException(FaultMessage, unchecked((int)0x80070000) | (error & 0xFFFF)),
    };
}
