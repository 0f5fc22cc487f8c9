namespace Lanmedor.Core;

/// <summary>Wraps a file system and refuses, before delegating, any operation whose target path
/// would land on or inside a junction, symbolic link or mount point — anywhere below the
/// root. This is the executable form of the tree contract: a reparse point is never a place
/// some party's files may go.
///
/// <para>The guard checks the paths as named; the target they resolve to is not followed
/// — a junction with a friendly name and a hostile target is the same refusal as a
/// hostile name and a friendly target. Both the operation's path and its destination
/// are checked: a move whose destination is a junction would land bytes outside the
/// confinement, so it is refused just as a write into one is.</para>
///
/// <para>A path below the data root is the process's own and is not judged by the tree
/// rules; a path outside both roots is refused outright.</para>
/// </summary>
public sealed class ReparseGuardedFileSystem : IRpFileSystem
{
    private static readonly char[] Separators =
        [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    private readonly IRpFileSystem _inner;

    private readonly string[] _roots;

    private ReparseGuardedFileSystem(IRpFileSystem inner, string root, string dataRoot)
    {
        _inner = inner;
        Root = root;
        DataRoot = dataRoot;
        _roots = [root, dataRoot];
    }


    /// <summary>The confinement root: every guarded path must lie below it, the root itself excepted.</summary>
    public string Root { get; }

    /// <summary>The process-owned root named beside <see cref="Root"/>: a path below it is a write
    /// into the data storage, not the tree, so the tree rules (refusing reparse points,
    /// skipping the root folder itself) do not judge it.</summary>
    public string DataRoot { get; }

    /// <summary>Wraps <paramref name="inner"/> confined to <paramref name="root"/>. Wrapping an
    /// existing guard for the same root is not stacked — the wrapper's callers get one guard.</summary>
    public static IRpFileSystem Over(IRpFileSystem inner, string root, string dataRoot)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        var normalised = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var normalisedData = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        return inner is ReparseGuardedFileSystem guarded
                && string.Equals(guarded.Root, normalised, StringComparison.Ordinal)
                && string.Equals(guarded.DataRoot, normalisedData, StringComparison.Ordinal)
            ? guarded
            : new ReparseGuardedFileSystem(inner, normalised, normalisedData);
    }

    /// <inheritdoc />
    public bool FileExists(string path) => _inner.FileExists(path);

    /// <inheritdoc />
    public bool DirectoryExists(string path) => _inner.DirectoryExists(path);

    /// <inheritdoc />
    public void CreateDirectory(string path)
    {
        Guard(path);
        _inner.CreateDirectory(path);
        Guard(path);
    }

    /// <inheritdoc />
    public IReadOnlyList<string> ListFiles(string directory) => _inner.ListFiles(directory);

    /// <inheritdoc />
    public IReadOnlyList<string> ListDirectories(string directory) => _inner.ListDirectories(directory);

    /// <inheritdoc />
    public long GetFileLength(string path) => _inner.GetFileLength(path);

    /// <inheritdoc />
    public DateTimeOffset GetLastWriteTimeUtc(string path) => _inner.GetLastWriteTimeUtc(path);

    /// <inheritdoc />
    public bool IsReparsePoint(string path) => _inner.IsReparsePoint(path);

    /// <inheritdoc />
    public Stream OpenRead(string path) => _inner.OpenRead(path);

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesAsync(string path, long maxBytes, CancellationToken cancellationToken) =>
        _inner.ReadAllBytesAsync(path, maxBytes, cancellationToken);

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesSharedAsync(string path, long maxBytes, CancellationToken cancellationToken) =>
        _inner.ReadAllBytesSharedAsync(path, maxBytes, cancellationToken);

    /// <inheritdoc />
    public async Task WriteDurableAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellationToken)
    {
        Guard(path);
        await _inner.WriteDurableAsync(path, content, cancellationToken).ConfigureAwait(false);
        Guard(path);
    }

    /// <inheritdoc />
    public void Move(string source, string destination, bool overwrite)
    {
        Guard(source);
        Guard(destination);
        // Every move goes through the anchored rename with the root and the process-owned
        // data folder confined, so the write can only land under one of them.
        _inner.MoveConfined(source, destination, overwrite, _roots);
        // The destination is checked again after the rename: what it sees now is what the
        // path resolves to on disk.
        Guard(destination);
        // The source's folder is checked by name only — the link behind the name is never
        // followed.
        var sourceFolder = Path.GetDirectoryName(Path.GetFullPath(source));
        if (sourceFolder is not null && sourceFolder.Length > 0)
        {
            Guard(sourceFolder);
        }
    }

    /// <inheritdoc />
    public void MoveConfined(
        string source, string destination, bool overwrite, IReadOnlyList<string> allowedRoots)
    {
        Guard(source);
        Guard(destination);
        _inner.MoveConfined(source, destination, overwrite, allowedRoots);
        Guard(destination);
    }

    /// <inheritdoc />
    public void DeleteFile(string path)
    {
        Guard(path);
        _inner.DeleteFile(path);
    }

    /// <inheritdoc />
    public void DeleteEmptyDirectory(string path)
    {
        Guard(path);
        _inner.DeleteEmptyDirectory(path);
    }

    private void Guard(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(Root, full);
        // A path outside the root but inside the data root belongs to the process itself,
        // and the tree rules of this guard — every folder below Root must be a real folder
        // — do not govern it.
        if (Outside(relative))
        {
            if (Outside(Path.GetRelativePath(DataRoot, full)))
            {
                // A path that is outside both roots is refused outright rather than touched.
                throw new PathOutsideRootsRefusedException();
            }

            return;
        }
        if (_inner.IsReparsePoint(Root))
        {
            throw new ReparsePointRefusedException();
        }
        if (relative is ".")
        {
            return;
        }
        // Every link on the chain down to the target is inspected by name: a
        // junction anywhere below the root is the operator's error to fix, and the
        // process does not guess which link was intended.
        var cursor = Root;
        foreach (var segment in relative.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            cursor = Path.Join(cursor, segment);
            if (_inner.IsReparsePoint(cursor))
            {
                throw new ReparsePointRefusedException();
            }
        }
    }

    // <see cref="Path.GetFullPath"/> and <see cref="Path.GetRelativePath"/> receive already
    // normalised arguments here, so the separator of the platform and the
    // traversal segment are the only things a containment test needs to recognise.
    private static bool Outside(string relative) =>
        Path.IsPathRooted(relative) || relative == ".." ||
        relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
        relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
}
