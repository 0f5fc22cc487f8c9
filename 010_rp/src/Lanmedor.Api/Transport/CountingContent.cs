using System.Buffers;

namespace Lanmedor.Api.Transport;

/// <summary>
/// A counting, retryable HTTP request body over a SEEKABLE source stream that reports wire bytes as
/// they are written. <see cref="HttpContent.SerializeToStreamAsync(System.IO.Stream,
/// System.Net.TransportContext?, CancellationToken)"/> copies from the source in fixed slices, adds
/// each slice's length to <see cref="BytesWritten"/>, and calls the <see cref="TransferProgress"/>
/// conductor sink after each slice. The source is rewound to its initial position before each send
/// POSITION, while the advertised <see cref="HttpContent.TryComputeLength"/> = initial source length
/// − initial position stays fixed across POSITIONS, and <see cref="BytesWritten"/> resets to 0 so a
/// reading before any byte of a new position means 0. A per-slice write idle timeout covers every
/// copy position; a source that cannot seek or cannot be read is rejected at construction
/// (ArgumentException).
/// </summary>
internal sealed class CountingContent : HttpContent
{
    /// <summary>
    /// 65,536 / 4,096 gives 16 slices per full read; a short read of 10,000 bytes splits into
    /// 4,096, 4,096 and 1,808.
    /// </summary>
    internal const int WriteSlice = 4096;
    private const int ChunkSize = 65_536;

    private readonly Stream _source;
    private readonly bool _ownsSource;
    private readonly long _start;
    private readonly long _length;
    private readonly TimeSpan _writeIdleTimeout;
    private readonly TimeProvider _time;
    private Action? _onWritten;
    private Action? _onWriteTimedOut;

    public CountingContent(
        Stream source,
        bool ownsSource,
        string mediaType,
        TimeSpan writeIdleTimeout,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanSeek || !source.CanRead)
        {
            throw new ArgumentException(
                "The request body must be a readable, seekable stream.",
                nameof(source));
        }

        _source = source;
        _ownsSource = ownsSource;
        _start = source.Position;
        // Computed once from the position at construction: a 1,000-byte stream at position 200
        // advertises 800.
        _length = source.Length - _start;
        _writeIdleTimeout = writeIdleTimeout;
        _time = time;
        Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
    }

    /// <summary>Wire bytes serialized by the CURRENT position (reset to 0 on each send position).</summary>
    public long BytesWritten { get; private set; }

    /// <summary>True when a copy position fired the write idle timer.</summary>
    public bool WriteTimedOut { get; private set; }

    /// <summary>
    /// Fires when a copy position has written and flushed the whole body. The caller must still
    /// await the send: the handler's return does not prove transmission completed.
    /// </summary>
    public void OnWritten(Action callback) => _onWritten = callback;

    /// <summary>
    /// Fires when a slice write exceeds the write idle timeout.
    /// </summary>
    public void OnWriteTimedOut(Action callback) => _onWriteTimedOut = callback;

    protected override async Task SerializeToStreamAsync(
        Stream stream,
        System.Net.TransportContext? context,
        CancellationToken cancellationToken)
    {
        // Rewind per position: a resend starts at the initial position; the length advertised
        // across positions is the initial length − initial position.
        _source.Position = _start;
        BytesWritten = 0;
        // The rented array may be longer than ChunkSize, so reads are bounded to ChunkSize
        // explicitly.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
        try
        {
            // A zero-length body still reaches the transport: the loop runs no write and only the
            // flush follows.
            int read;
            while ((read = await _source.ReadAsync(buffer.AsMemory(0, ChunkSize), cancellationToken)
                .ConfigureAwait(false)) > 0)
            {
                // Slice-wise write with progress reported after each slice, so a long body write
                // counts as byte evidence for the progress conductor.
                for (int offset = 0; offset < read; offset += WriteSlice)
                {
                    int slice = Math.Min(WriteSlice, read - offset);
                    await WriteWithIdleTimeoutAsync(
                        stream,
                        buffer.AsMemory(offset, slice),
                        cancellationToken).ConfigureAwait(false);
                    // Counted only after the slice write completes, so a timed-out or cancelled
                    // slice is never counted.
                    BytesWritten += slice;
                    TransferProgress.Report();
                }
            }

            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // Runs outside the finally, so it fires only after a full write and flush without an
        // exception.
        _onWritten?.Invoke();
    }

    protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override bool TryComputeLength(out long length)
    {
        // Always reports a known length, so HttpClient can send a Content-Length header rather
        // than chunked encoding.
        length = _length;
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // The source is closed only when this content was given ownership of it.
        if (disposing && _ownsSource)
        {
            _source.Dispose();
        }

        base.Dispose(disposing);
    }

    // A bounded slice write whose deadline cancels the WRITE and nothing else: a write the peer
    // accepted but never drains raises the idle timer, which cancels only the linked source; a genuine
    // caller cancellation still propagates typed as such. The fired check (not a token compare) keeps
    // the timeout case distinguishable from caller cancellation.
    private async Task WriteWithIdleTimeoutAsync(
        Stream stream,
        ReadOnlyMemory<byte> chunk,
        CancellationToken cancellationToken)
    {
        // Linked, so either caller cancellation or the idle timer cancels the write.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bool fired = false;
        using ITimer timer = _time.CreateTimer(_ =>
        {
            fired = true;
            WriteTimedOut = true;
            TryCancel(cts);
            _onWriteTimedOut?.Invoke();
        }, null, _writeIdleTimeout, Timeout.InfiniteTimeSpan);
        try
        {
            await stream.WriteAsync(chunk, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (fired && !cancellationToken.IsCancellationRequested)
        {
            WriteTimedOut = true;
            throw;
        }
    }

    // Dispose/cancel race: the linked cts is disposed after the write completes, but the timer may
    // fire between the write and the dispose — cancel is then a no-op on a disposed token source.
    private static void TryCancel(CancellationTokenSource cts)
    {
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
