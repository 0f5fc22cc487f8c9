namespace Lanmedor.Core.Domain;

/// <summary>One lifecycle phase of a submitted document.</summary>
public sealed record PhaseSnapshot(PhaseStatus Status, string? Detail, DateTimeOffset? AtUtc);

/// <summary>The lifecycle of a submitted document as the server reports it; a phase the
/// server has not reported is null.</summary>
public sealed record EnvelopeSnapshot
{
    public PhaseSnapshot? Validation { get; init; }

    public PhaseSnapshot? Identifiers { get; init; }

    public PhaseSnapshot? DuplicateCheck { get; init; }

    public PhaseSnapshot? PeppolDelivery { get; init; }

    public PhaseSnapshot? Mls { get; init; }

    public TddStatus? Tdd { get; init; }

    /// <summary>The server's closed retry hint, when it gave one.</summary>
    public string? RetryHint { get; init; }
}

/// <summary>One observed state of one axis. <paramref name="ConfirmedByRecipient"/> marks a delivery the
/// recipient's own channel has also confirmed.</summary>
public sealed record AxisObservation(
    Axis Axis,
    AxisState State,
    string? ReasonCode = null,
    bool ConfirmedByRecipient = false,
    DateTimeOffset? OccurredAtUtc = null);

/// <summary>Where one axis of one document stands: its state and how many times it moved.</summary>
public sealed record AxisProgress(AxisState State, bool ConfirmedByRecipient, int Sequence);

/// <summary>A configured company: its mode and its branches.</summary>
public sealed record Company(string CompanyId, CompanyMode Mode, IReadOnlyList<Branch> Branches);

/// <summary>One routing row: inbound documents for the participant go to this branch.</summary>
public sealed record RoutingTarget(string ParticipantId, string CompanyId, ModuleId Module, string Dic, bool Active);
