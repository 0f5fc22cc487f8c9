namespace Lanmedor.Queue.Model;

/// <summary>
/// Read model for a quarantine_items row.
/// No raw receipt body, raw artefact, bearer-adjacent storage evidence or generated payload is stored or surfaced through this record.
/// </summary>
public sealed record QuarantineItemRow(
    long Id,
    string LeasingCompanyId,
    string DocumentId,
    string TransmissionId,
    string SenderParticipantId,
    string ReceiverParticipantId,
    string ContentSha256,
    string ReasonCode,
    QuarantineStatus Status,
    DateTimeOffset QuarantinedAtUtc,
    DateTimeOffset? ResolvedAtUtc
);
