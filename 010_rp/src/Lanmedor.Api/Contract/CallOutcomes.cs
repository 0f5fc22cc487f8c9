using Lanmedor.Api.Wire;

namespace Lanmedor.Api;

/// <summary>A streamed download: how many bytes reached the destination and their SHA-256.</summary>
/// <param name="Bytes">The bytes written to the destination.</param>
/// <param name="Sha256Hex">The SHA-256 of those bytes, lowercase hex.</param>
public sealed record DownloadedBody(long Bytes, string Sha256Hex);

/// <summary>What the inbound queue answered to a lease request.</summary>
/// <param name="Kind">Empty, withheld or leased.</param>
/// <param name="Answer">The lease (or the withheld notice) as the server sent it; null when empty.</param>
public sealed record QueueNext(QueueNextKind Kind, QueueAnswer? Answer);

/// <summary>The three answers of the inbound queue.</summary>
public enum QueueNextKind
{
    /// <summary>Nothing is waiting.</summary>
    None,

    /// <summary>Documents wait but the server withholds them.</summary>
    Withheld,

    /// <summary>One document is leased to this caller.</summary>
    Leased,
}

/// <summary>Why an unroutable inbound document is held on the server.</summary>
public enum InboundHoldReason
{
    /// <summary>No reason given.</summary>
    None,

    /// <summary>The receiver participant id is not a participant id (wire <c>malformed_participant_id</c>).</summary>
    MalformedParticipantId,

    /// <summary>No routing row names the receiver (wire <c>unknown_receiver</c>).</summary>
    UnknownReceiver,

    /// <summary>The receiver's routing row leads nowhere usable (wire <c>no_destination</c>).</summary>
    NoDestination,
}

/// <summary>How a submit answer's echoed idempotency key compares with the key sent.</summary>
public enum IdempotencyEcho
{
    /// <summary>The answer echoes no key.</summary>
    Absent,

    /// <summary>The answer echoes the key sent.</summary>
    Match,

    /// <summary>The answer echoes another key.</summary>
    Mismatch,
}

/// <summary>The state of one event-stream listener.</summary>
public enum SseConnectionState
{
    /// <summary>Not connected; a reconnect is pending.</summary>
    Disconnected,

    /// <summary>The stream is open.</summary>
    Connected,
}

/// <summary>Why a call got no answer from the server.</summary>
public enum TransportFailure
{
    /// <summary>An answer came (or nothing was sent).</summary>
    None,

    /// <summary>The connection failed or broke.</summary>
    Network,

    /// <summary>The server's certificate was refused.</summary>
    Tls,

    /// <summary>The answer's headers did not arrive in time.</summary>
    HeadTimeout,

    /// <summary>The answer's body stopped arriving.</summary>
    BodyIdleTimeout,

    /// <summary>The request body stopped draining.</summary>
    WriteIdleTimeout,
}
