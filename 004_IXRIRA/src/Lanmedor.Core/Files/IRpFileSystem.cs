namespace Lanmedor.Core;

/// <summary>The file-system seam every reader and writer of the ERP tree and the data root goes
/// through, so a guard (<see cref="ReparseGuardedFileSystem"/>) or a platform adapter can stand
/// between the code and the disk.</summary>
public interface IRpFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    void CreateDirectory(string path);

    /// <summary>The full paths of the files directly in <paramref name="directory"/>.</summary>
    IReadOnlyList<string> ListFiles(string directory);

    /// <summary>The full paths of the folders directly in <paramref name="directory"/>.</summary>
    IReadOnlyList<string> ListDirectories(string directory);

    long GetFileLength(string path);

    DateTimeOffset GetLastWriteTimeUtc(string path);

    /// <summary>Whether the path, as named, is a junction, symbolic link or mount point.</summary>
    bool IsReparsePoint(string path);

    Stream OpenRead(string path);

    /// <summary>Reads the whole file; a file over <paramref name="maxBytes"/> throws
    /// <see cref="FileTooLargeException"/> without being read.</summary>
    Task<byte[]> ReadAllBytesAsync(string path, long maxBytes, CancellationToken cancellationToken);

    /// <summary>As <see cref="ReadAllBytesAsync"/>, sharing the file with writers and deleters.</summary>
    Task<byte[]> ReadAllBytesSharedAsync(string path, long maxBytes, CancellationToken cancellationToken);

    /// <summary>Creates or overwrites the file and flushes it to disk before returning.</summary>
    Task WriteDurableAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken);

    void Move(string source, string destination, bool overwrite = false);

    /// <summary>A move whose destination must land under one of <paramref name="allowedRoots"/>.</summary>
    void MoveConfined(string source, string destination, bool overwrite, IReadOnlyList<string> allowedRoots);

    void DeleteFile(string path);

    /// <summary>Deletes the folder when it exists; a folder that is not empty is refused.</summary>
    void DeleteEmptyDirectory(string path);
}
