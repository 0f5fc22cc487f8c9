namespace Lanmedor.Ipc;

/// <summary>
/// The host's real append-only file: <see cref="FileMode.Append"/> atomically seeks to the end under the
/// handle (never a separate length-then-seek, which could interleave and tear).
/// </summary>
public sealed class PhysicalAppendOnlyFile : IAppendOnlyFile
{
    /// <summary>The single production instance; the file carries no mutable state.</summary>
    public static readonly PhysicalAppendOnlyFile Instance = new();

    public async Task AppendDurableAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        await using var stream = new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        // Flush(true) forces the OS write-through a mutating grant is contracted to expect (spec §6.6): a grant
        // is appended before its effect, so this record must outlive a power loss between the two.
        stream.Flush(flushToDisk: true);
    }
}
