using System.Buffers.Binary;

namespace Lanmedor.Ipc;

/// <summary>Thrown when a peer announces a frame larger than the 1 MiB frame cap.</summary>
public sealed class IpcFrameTooLargeException : Exception
{
    public IpcFrameTooLargeException(int declaredLength)
        : base($"IPC frame declares {declaredLength} bytes, over the 1048576-byte cap.")
    {
        DeclaredLength = declaredLength;
    }

    /// <summary>Length the peer announced in the frame header.</summary>
    public int DeclaredLength { get; }
}

/// <summary>Length-prefixed framing for the IPC byte protocol (ADR-189): 4-byte little-endian length (1 MiB cap) followed by the payload bytes.</summary>
public static class IpcFraming
{
    private const int LengthPrefixBytes = 4;

    /// <summary>Writes one frame: a 4-byte little-endian length prefix followed by the payload, then flushes.</summary>
    public static async Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The cap is checked before anything is written, so an oversize payload leaves the stream
        // untouched instead of sending a header with no body. Exactly 1048576 bytes is allowed.
        if (payload.Length > 1048576)
        {
            throw new ArgumentException($"Payload of {payload.Length} bytes exceeds the 1048576-byte frame cap.", nameof(payload));
        }

        byte[] prefix = new byte[LengthPrefixBytes];
        // Example: a 300-byte payload gets the prefix bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);
        await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing lets the peer read the whole frame at once, rather than the frame waiting in a
        // buffering stream.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads one frame: the 4-byte little-endian length prefix then those many payload bytes. Returns <see langword="null"/> when the peer has cleanly disconnected before a new frame.</summary>
    /// <exception cref="IpcFrameTooLargeException">The peer announced a length over the cap.</exception>
    /// <exception cref="EndOfStreamException">The stream ended mid-frame.</exception>
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        byte[] header = new byte[LengthPrefixBytes];
        // False only when not one header byte arrived, which is a clean disconnect between frames.
        // A partial header throws EndOfStreamException inside ReadExactAsync.
        if (!await ReadExactAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        int declaredLength = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A prefix with its top bit set reads as a negative int. Both bounds are checked before
        // allocating, so the payload buffer never exceeds 1 MiB.
        if (declaredLength < 0 || declaredLength > 1048576)
        {
            throw new IpcFrameTooLargeException(declaredLength);
        }

        // A zero length is valid: ReadExactAsync skips its loop and returns true, so an empty
        // frame yields an empty array, never null.
        byte[] payload = new byte[declaredLength];
        if (!await ReadExactAsync(stream, payload, cancellationToken).ConfigureAwait(false))
        {
            throw new EndOfStreamException("The IPC connection closed mid-frame.");
        }

        return payload;
    }

    /// <summary>Fills <paramref name="buffer"/> completely; returns <see langword="false"/> if the stream ends before the first byte, and throws if it ends mid-buffer.</summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        int filled = 0;
        while (filled < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked for, so the loop keeps filling from the
            // current offset.
            int read = await stream.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                if (filled == 0)
                {
                    return false;
                }

                throw new EndOfStreamException("The IPC connection closed mid-frame.");
            }

            filled += read;
        }

        return true;
    }
}
