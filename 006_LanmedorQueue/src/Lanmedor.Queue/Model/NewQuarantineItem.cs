namespace Lanmedor.Queue.Model;

/// <summary>
/// Insert/command record for a new quarantine item.
/// </summary>
public sealed record NewQuarantineItem(
    string LeasingCompanyId,
    string DocumentId,
    string TransmissionId,
    string SenderParticipantId,
    string ReceiverParticipantId,
    string ContentSha256,
    string ReasonCode
);
