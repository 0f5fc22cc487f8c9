namespace Lanmedor.Core;

/// <summary>The real file system: thin delegation to <c>System.IO.File</c> / <c>System.IO.Directory</c>,
/// no caching, no behaviour of its own.</summary>
public sealed class PhysicalFileSystem : IRpFileSystem
{
    /// <inheritdoc />
    public bool FileExists(string path) => File.Exists(path);

    /// <inheritdoc />
    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <inheritdoc />
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <inheritdoc />
    public IReadOnlyList<string> ListFiles(string directory) => Directory.GetFiles(directory);

    /// <inheritdoc />
    public IReadOnlyList<string> ListDirectories(string directory) => Directory.GetDirectories(directory);

    /// <inheritdoc />
    public long GetFileLength(string path) => new FileInfo(path).Length;

    /// <inheritdoc />
    public DateTimeOffset GetLastWriteTimeUtc(string path) =>
        new(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);

    /// <inheritdoc />
    public bool IsReparsePoint(string path)
    {
        // A folder is a <see cref="DirectoryInfo"/>: <c>FileInfo</c> on a folder reports attributes
        // that do not describe the folder itself, so a junction inside the tree would read as a
        // plain file. The path is checked as named — the target is not resolved.
        var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        return info.Exists && (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null);
    }

    /// <inheritdoc />
    public Stream OpenRead(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920,
            useAsync: true);

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesAsync(string path, long maxBytes, CancellationToken cancellationToken) =>
        ReadCappedAsync(path, FileShare.Read, maxBytes, cancellationToken);

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesSharedAsync(string path, long maxBytes, CancellationToken cancellationToken) =>
        ReadCappedAsync(path, FileShare.Read | FileShare.Write | FileShare.Delete, maxBytes,
            cancellationToken);

    private static async Task<byte[]> ReadCappedAsync(
        string path, FileShare share, long maxBytes, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);

        // <paramref name="share"/> is the file's share mode, so a shared read can open a file
        // that another process still holds open for writing or deletion.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, share, bufferSize: 81920, useAsync: true);

        // The size is checked first, so an overlong file refuses without being read.
        if (stream.Length > maxBytes)
        {
            throw new FileTooLargeException($"The file is larger than the {maxBytes}-byte cap.");
        }

        using var buffer = new MemoryStream((int)stream.Length);
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes)
            {
                throw new FileTooLargeException($"The file is larger than the {maxBytes}-byte cap.");
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <inheritdoc />
    public async Task WriteDurableAsync(
        string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        // <see cref="FileStream"/>.Flush(flushToDisk: true) is the fsync of the file's
        // descriptor (<c>FlushFileBuffers</c> on Windows); the parent folder is not synced here.
        await using var stream = new FileStream(
            path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920,
            useAsync: true);
        await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    /// <inheritdoc />
    public void Move(string source, string destination, bool overwrite) =>
        File.Move(source, destination, overwrite);

    /// <inheritdoc />
    public void MoveConfined(
        string source, string destination, bool overwrite, IReadOnlyList<string> allowedRoots)
    {
        // ReparseGuardedFileSystem, the only caller, has already confined the destination to the roots.
        File.Move(source, destination, overwrite);
    }

    /// <inheritdoc />
    public void DeleteFile(string path) => File.Delete(path);

    /// <inheritdoc />
    public void DeleteEmptyDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            // recursive: false — the refusal of a non-empty folder is the tree's contract guard.
            Directory.Delete(path, recursive: false);
        }
    }
}
