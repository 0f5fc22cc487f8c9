using Lanmedor.Core.Domain;

namespace Lanmedor.Queue.Model;

/// <summary>Jeden řádek fronty (čas v UTC).</summary>
public sealed record OutboundItemRow(
    long Id,
    string ClaimId,
    string CompanyId,
    ModuleId Module,
    string Dic,
    string ErpDocumentId,
    string InvoiceNumber,
    string IdempotencyKey,
    string XmlFileName,
    string DocumentId,
    string InvoiceUuid,
    OutboundItemStatus Status,
    int TransientAttempts,
    DateTimeOffset? NextAttemptAtUtc,
    string LastErrorCode,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    DateTimeOffset? AcceptedAtUtc,
    OutboundTrackingEnd? TrackingEnd);
