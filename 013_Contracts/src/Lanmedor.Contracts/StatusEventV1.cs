namespace Lanmedor.Contracts;

/// <summary>
/// One status event, written as a <c>*.status.json</c> file into the ERP's STATUS folder. Schema:
/// <c>rp-status-event.v1</c>. A <see cref="StatusKind.State"/> event carries one axis's state; a
/// <see cref="StatusKind.Warning"/> event carries a reason code, and an installation warning has
/// no direction and no document.
/// </summary>
public sealed record StatusEventV1
{
    public string SchemaVersion { get; init; } = ContractVersions.V1;

    /// <summary>The event's dedup key (StatusEventId): the same transition gives the same id.</summary>
    public required string StatusEventId { get; init; }

    public required StatusKind Kind { get; init; }

    public StatusDirection? Direction { get; init; }

    public required CompanyMode Mode { get; init; }

    public required string CompanyId { get; init; }

    public required string Dic { get; init; }

    public required ModuleId ModuleId { get; init; }

    public string? ErpDocumentId { get; init; }

    public string? InvoiceNumber { get; init; }

    public string? IdempotencyKey { get; init; }

    public string? DocumentId { get; init; }

    public Guid? InvoiceUuid { get; init; }

    public StatusAxis? Axis { get; init; }

    public AxisState? State { get; init; }

    public bool ConfirmedByRecipient { get; init; }

    public string? ReasonCode { get; init; }

    public string? ReasonLabelSk { get; init; }

    public string? ReasonLabelEn { get; init; }

    /// <summary>When the server says the transition happened, when it said.</summary>
    public DateTimeOffset? OccurredAtUtc { get; init; }

    /// <summary>When this installation saw it.</summary>
    public required DateTimeOffset ObservedAtUtc { get; init; }

    /// <summary>The position of the event in its axis's (or warning's) own chain, from one.</summary>
    public required int Sequence { get; init; }
}
