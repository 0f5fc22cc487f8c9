namespace Lanmedor.Api.Wire;

/// <summary>A lease on one inbound document, or the notice that documents are withheld.</summary>
public sealed class QueueAnswer
{
    /// <summary>
    /// An empty answer never reaches this type; LeaseNextAsync maps it to QueueNextKind.None.
    /// </summary>
    public string? DocumentId { get; init; }

    public string? TransmissionId { get; init; }

    public string? SenderParticipantId { get; init; }

    public string? ReceiverParticipantId { get; init; }

    /// <summary>The SHA-256 of the document's XML, lowercase hex.</summary>
    public string? ContentSha256 { get; init; }

    public string? AckToken { get; init; }

    /// <summary>
    /// When this is present, LeaseNextAsync reports Withheld even if the lease fields are also set.
    /// </summary>
    public Withheld? Withheld { get; init; }
}

/// <summary>Documents wait but are withheld from this caller.</summary>
public sealed class Withheld
{
    public int? Count { get; init; }

    public string? Reason { get; init; }
}

/// <summary>The body of an acknowledgement.</summary>
public sealed class AckRequest
{
    public string? AckToken { get; init; }
}

/// <summary>The body of a hold: the lease's token and why the document is held.</summary>
public sealed class HoldRequest
{
    public string? AckToken { get; init; }

    /// <summary><c>malformed_participant_id</c>, <c>unknown_receiver</c> or <c>no_destination</c>.</summary>
    public string? Reason { get; init; }
}

/// <summary>The answer to an acknowledgement, hold or release.</summary>
public sealed class OutcomeAnswer
{
    public string? Outcome { get; init; }
}
