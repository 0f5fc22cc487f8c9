using Lanmedor.Core;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>
/// The write and naming rules of every file put into SENT, ERROR, STATUS, INBOUND and the data
/// root: a write goes to <c>&lt;name&gt;.tmp</c> first and is moved into place, so a reader never sees
/// a torn file; a taken name gives way to a suffix derived from a stable key, so a re-run picks the
/// same name again.
/// </summary>
public static class AtomicFile
{
    /// <summary>The staging extension; a name is also taken while its staging sibling exists.</summary>
    public const string TmpExtension = ".tmp";

    // MAX_PATH less its terminator, and the longest single name NTFS accepts.
    private const int MaxPathLength = 259;
    private const int MaxNameLength = 255;
    private const int KeyLength = 8;
    private const int MaxCollisions = 99;

    /// <summary>
    /// Writes <paramref name="content"/> durably to <c>&lt;path&gt;.tmp</c> and moves it to
    /// <paramref name="path"/>. Without <paramref name="overwrite"/> an existing target is never
    /// replaced: the write fails with an <see cref="IOException"/>.
    /// </summary>
    public static async Task WriteAsync(
        IRpFileSystem fs, string path, ReadOnlyMemory<byte> content, bool overwrite, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (!overwrite && fs.FileExists(path))
            throw new IOException("The target file already exists.");

        var temp = path + TmpExtension;
        try
        {
            await fs.WriteDurableAsync(temp, content, cancellationToken).ConfigureAwait(false);
            fs.Move(temp, path, overwrite);
        }
        catch
        {
            TryDelete(fs, temp);
            throw;
        }
    }

    /// <summary>
    /// The suffixes a name tries in order: none, then <c>_&lt;key8&gt;</c>, then
    /// <c>_&lt;key8&gt;_2</c> … <c>_&lt;key8&gt;_99</c>, where key8 is the first eight name-safe
    /// characters of <paramref name="key"/>.
    /// </summary>
    public static IEnumerable<string> CandidateSuffixes(string key)
    {
        var tag = "_" + KeyTag(key);
        yield return string.Empty;
        yield return tag;
        for (var n = 2; n <= MaxCollisions; n++)
            yield return tag + "_" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// <paramref name="stem"/>, or when <c>dir/stem+extension</c> would pass the path or name limit,
    /// its head cut to fit and followed by <c>~&lt;key8&gt;</c>, so two long stems stay apart.
    /// </summary>
    /// <exception cref="PathTooLongException">Even a one-character stem does not fit.</exception>
    public static string FitStem(string directory, string stem, string extension, string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(stem);
        ArgumentNullException.ThrowIfNull(extension);

        // The staging sibling is the longest name a write uses.
        var room = Math.Min(
            MaxPathLength - Path.TrimEndingDirectorySeparator(directory).Length - 1,
            MaxNameLength) - extension.Length - TmpExtension.Length;
        if (stem.Length <= room)
            return stem;

        var tag = "~" + KeyTag(key);
        var keep = room - tag.Length;
        if (keep < 1)
            throw new PathTooLongException("The target folder leaves no room for the file name.");
        if (char.IsHighSurrogate(stem[keep - 1]))
            keep--;
        return stem[..keep] + tag;
    }

    /// <summary>Deletes a file; a classified file fault is swallowed.</summary>
    public static void TryDelete(IRpFileSystem fs, string path)
    {
        ArgumentNullException.ThrowIfNull(fs);
        try
        {
            if (fs.FileExists(path))
                fs.DeleteFile(path);
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out _))
        {
        }
    }

    /// <summary>Deletes a folder when it is empty; a folder with anything in it stays.</summary>
    public static void TryDeleteEmptyDirectory(IRpFileSystem fs, string directory)
    {
        ArgumentNullException.ThrowIfNull(fs);
        try
        {
            if (fs.DirectoryExists(directory) && fs.ListFiles(directory).Count == 0
                && fs.ListDirectories(directory).Count == 0)
                fs.DeleteEmptyDirectory(directory);
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out _))
        {
        }
    }

    private static string KeyTag(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var safe = FileNaming.SanitizeComponent(key);
        return safe.Length <= KeyLength ? safe : safe[..KeyLength];
    }
}
