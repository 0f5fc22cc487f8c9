using System.Text.Json;
using System.Text.Json.Serialization;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Mapping;

namespace Lanmedor.Api.Wire;

/// <summary>The answer to a submission: the server's document id, the mode it ran in and the echoed key.</summary>
public sealed class SubmitAnswer
{
    public string? DocumentId { get; init; }

    /// <summary><c>live</c> or <c>sandbox</c>.</summary>
    public string? Mode { get; init; }

    /// <summary>The idempotency key the server filed the document under.</summary>
    public string? IdempotencyKey { get; init; }
}

/// <summary>The body of every refusal: <c>{"code": …}</c> plus the fields some codes carry.</summary>
public sealed class ErrorBody
{
    /// <summary>
    /// Refusal fields are nullable. A body that fails to parse is dropped whole, and the refusal is
    /// classified by its status alone.
    /// </summary>
    public string? Code { get; init; }

    public string? Message { get; init; }

    /// <summary>On <c>duplicate_document</c>: the document the key already made.</summary>
    public string? ExistingDocumentId { get; init; }

    /// <summary>
    /// There is no lenient converter here: a malformed date drops the whole error body, including
    /// its code.
    /// </summary>
    public DateTimeOffset? ResubmitNotBefore { get; init; }

    /// <summary>On <c>not_served</c>: the plan ceiling reached.</summary>
    public string? Ceiling { get; init; }

    /// <summary>On <c>not_served</c>: the feature the plan lacks.</summary>
    public string? Feature { get; init; }
}

/// <summary><c>{"data": …}</c> around one document's envelope.</summary>
public sealed class OutboundEnvelopeResponse
{
    public OutboundEnvelope? Data { get; init; }
}

/// <summary>One outbound document's lifecycle as the server reports it.</summary>
public sealed class OutboundEnvelope
{
    /// <summary>
    /// With no invoice, every phase is left out of the snapshot.
    /// </summary>
    public MachineDocumentStatus? Invoice { get; init; }

    /// <summary>The tax-data filing: <c>{"status": …}</c>, or the bare status string.</summary>
    [JsonPropertyName("tdd")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public JsonElement TddRaw { get; init; }

    /// <summary>
    /// An absent tdd leaves TddRaw at its default, with ValueKind Undefined. WhenWritingDefault
    /// omits it on write, and ToSnapshot maps it to no Tdd status.
    /// </summary>
    public EnvelopeErrors? Errors { get; init; }

    public bool? Retryable { get; init; }

    public string? RetryHint { get; init; }

    /// <summary>The envelope as the state mapper reads it; a phase with an unknown status is left out.</summary>
    public EnvelopeSnapshot ToSnapshot() => new()
    {
        Validation = Phase(Invoice?.Validation),
        Identifiers = Phase(Invoice?.Identifiers),
        DuplicateCheck = Phase(Invoice?.DuplicateCheck),
        PeppolDelivery = Phase(Invoice?.PeppolDelivery),
        Mls = Phase(Invoice?.Mls),
        Tdd = TddRaw.ValueKind switch
        {
            JsonValueKind.String => StateMapper.ParseTddStatus(TddRaw.GetString()!),
            JsonValueKind.Object => TddRaw.Deserialize(RpApiJsonContext.Default.EnvelopeTdd)?.Status is { } status
                ? StateMapper.ParseTddStatus(status)
                : null,
            _ => null,
        },
        RetryHint = RetryHint,
    };

    /// <summary>
    /// A phase with no status, or one ParsePhaseStatus does not know, is dropped rather than
    /// failing the snapshot.
    /// </summary>
    private static PhaseSnapshot? Phase(DocumentPhase? phase) =>
        phase?.Status is { } raw && StateMapper.ParsePhaseStatus(raw) is { } status
            ? new PhaseSnapshot(status, phase.Detail, phase.At)
            : null;
}

/// <summary>The document's phases, each <c>{status, detail, at}</c>.</summary>
public sealed class MachineDocumentStatus
{
    public string? InvoiceUuid { get; init; }

    public DocumentPhase? Validation { get; init; }

    public DocumentPhase? Identifiers { get; init; }

    public DocumentPhase? DuplicateCheck { get; init; }

    public DocumentPhase? PeppolDelivery { get; init; }

    public DocumentPhase? Mls { get; init; }
}

/// <summary>One phase: <c>pending</c>, <c>in_progress</c>, <c>success</c>, <c>failed</c> or <c>not_applicable</c>.</summary>
public sealed class DocumentPhase
{
    public string? Status { get; init; }

    public string? Detail { get; init; }

    public DateTimeOffset? At { get; init; }
}

/// <summary>The tax-data filing's status.</summary>
public sealed class EnvelopeTdd
{
    /// <summary>
    /// A null status in the object form leaves the snapshot's Tdd null.
    /// </summary>
    public string? Status { get; init; }
}

/// <summary>The server's error summary for the document.</summary>
public sealed class EnvelopeErrors
{
    public string? Code { get; init; }

    public string? Message { get; init; }
}

/// <summary>One page of the outbound changes feed.</summary>
public sealed class ChangesPage
{
    public IReadOnlyList<ChangeItem>? Items { get; init; }

    public string? Cursor { get; init; }

    public bool? HasMore { get; init; }

    /// <summary>True when the event stream may be opened for this lane.</summary>
    public bool? StreamAvailable { get; init; }
}

/// <summary>One changed document.</summary>
public sealed class ChangeItem
{
    public string? DocumentId { get; init; }

    public MachineDocumentStatus? Document { get; init; }
}
