using Lanmedor.Core.Domain;

namespace Lanmedor.Queue.Model;

/// <summary>
/// Vstup z chronika po pridelení `/status/...` rozhodnutia. Composer ho z toho zloží
/// (kind z rozhodnutia, eventId, idempotencyKey, dôvod, occurredAt).
/// </summary>
public sealed record StatusOutboxDraft(
    string StatusEventId,
    string CompanyId,
    ModuleId BranchModule,
    string BranchDic,
    StatusEventKind Kind,
    Direction? Direction,
    CompanyMode Mode,
    string ErpDocumentId,
    string InvoiceNumber,
    string IdempotencyKey,
    string? DocumentId,
    string? InvoiceUuid,
    Axis? Axis,
    AxisState? State,
    bool ConfirmedByRecipient,
    string? ReasonCode,
    string? ReasonLabelSk,
    string? ReasonLabelEn,
    DateTimeOffset? OccurredAtUtc,
    DateTimeOffset ObservedAtUtc,
    int Sequence = 0);

/// <summary>
/// Stored outbox entry that wraps the draft as is, with its own Id and creation time; WrittenAtUtc
/// is nullable, so a row can exist without a write time.
/// </summary>
public sealed record StatusOutboxRow(
    long Id,
    StatusOutboxDraft Draft,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? WrittenAtUtc);
