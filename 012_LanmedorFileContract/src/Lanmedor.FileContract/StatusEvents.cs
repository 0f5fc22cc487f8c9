using System.Globalization;
using Lanmedor.Contracts;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Identity;
using Lanmedor.Core.Labels;
using Axis = Lanmedor.Core.Domain.Axis;
using AxisState = Lanmedor.Core.Domain.AxisState;

namespace Lanmedor.FileContract;

/// <summary>An outbound document as its status events name it.</summary>
public sealed record OutboundDocument(
    Company Company,
    ErpBranch Branch,
    string ErpDocumentId,
    string InvoiceNumber,
    string IdempotencyKey,
    Guid? DocumentId,
    Guid? InvoiceUuid);

/// <summary>
/// Builds the <see cref="StatusEventV1"/> of each kind of status file. Every event is a function of
/// its arguments alone, its <see cref="StatusEventV1.StatusEventId"/> included, so an event rebuilt
/// from a stored outbox row is the same event.
/// </summary>
public static class StatusEvents
{
    /// <summary>One axis's state of an outbound document, keyed by the document (its server id once
    /// known, else its idempotency key), the axis and the sequence.</summary>
    public static StatusEventV1 OutboundState(
        OutboundDocument document, Axis axis, AxisState state, int sequence, DateTimeOffset observedAt,
        DateTimeOffset? occurredAt, bool confirmedByRecipient, string? reasonCode)
    {
        ArgumentNullException.ThrowIfNull(document);
        var documentId = document.DocumentId?.ToString("D", CultureInfo.InvariantCulture);
        return Outbound(document, reasonCode) with
        {
            StatusEventId = StatusEventId.ForState(document.Company.CompanyId, documentId ?? document.IdempotencyKey, axis, sequence),
            Kind = StatusKind.State,
            Axis = WireMap.Axis(axis),
            State = WireMap.State(state),
            ConfirmedByRecipient = confirmedByRecipient,
            OccurredAtUtc = occurredAt,
            ObservedAtUtc = observedAt,
            Sequence = sequence,
        };
    }

    /// <summary>A warning about one outbound document; keyed by the company, the reason and the
    /// document's idempotency key, and the time observed.</summary>
    public static StatusEventV1 DocumentWarning(
        OutboundDocument document, string reasonCode, int sequence, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrEmpty(reasonCode);
        return Outbound(document, reasonCode) with
        {
            StatusEventId = StatusEventId.ForWarning(document.Company.CompanyId, reasonCode + "@" + document.IdempotencyKey, observedAt),
            ObservedAtUtc = observedAt,
            Sequence = sequence,
        };
    }

    /// <summary>
    /// The refusal of a claimed item by the pre-send checks: the Transfer axis REJECTED with the
    /// failed check's code. <see langword="null"/> when the branch has no configured company, so no
    /// status file can answer for it.
    /// </summary>
    public static StatusEventV1? Refusal(PreSendOutcome outcome, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        if (outcome.Company is not { } company || outcome.ReasonCode is not { } reasonCode)
            return null;

        var label = LabelCatalogue.Resolve(reasonCode);
        return new StatusEventV1
        {
            StatusEventId = StatusEventId.ForState(company.CompanyId, outcome.IdempotencyKey ?? outcome.Item.ClaimId, Axis.Submit, 1),
            Kind = StatusKind.State,
            Direction = StatusDirection.Outbound,
            Mode = WireMap.Mode(company.Mode),
            CompanyId = company.CompanyId,
            Dic = outcome.Item.Branch.Dic,
            ModuleId = WireMap.Module(outcome.Item.Branch.Module),
            ErpDocumentId = outcome.ErpDocumentId,
            InvoiceNumber = outcome.InvoiceNumber,
            IdempotencyKey = outcome.IdempotencyKey,
            Axis = StatusAxis.Transfer,
            State = Lanmedor.Contracts.AxisState.Rejected,
            ReasonCode = reasonCode,
            ReasonLabelSk = label.Sk,
            ReasonLabelEn = label.En,
            ObservedAtUtc = now,
            Sequence = 1,
        };
    }

    /// <summary>An inbound document stored into INBOUND: the Inbound axis STORED_FOR_ERP, keyed by the
    /// document id and the sequence.</summary>
    public static StatusEventV1 InboundStored(
        Company company, ErpBranch branch, Guid documentId, string invoiceNumber, int sequence,
        DateTimeOffset observedAt, DateTimeOffset? occurredAt)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(branch);
        var id = documentId.ToString("D", CultureInfo.InvariantCulture);
        return new StatusEventV1
        {
            StatusEventId = StatusEventId.ForState(company.CompanyId, id, Axis.InboundReceive, sequence),
            Kind = StatusKind.State,
            Direction = StatusDirection.Inbound,
            Mode = WireMap.Mode(company.Mode),
            CompanyId = company.CompanyId,
            Dic = branch.Dic,
            ModuleId = WireMap.Module(branch.Module),
            InvoiceNumber = invoiceNumber,
            DocumentId = id,
            Axis = StatusAxis.Inbound,
            State = WireMap.State(AxisState.Stored),
            OccurredAtUtc = occurredAt,
            ObservedAtUtc = observedAt,
            Sequence = sequence,
        };
    }

    /// <summary>A warning about the installation, with no direction and no document; keyed by the
    /// company, the reason and the time observed.</summary>
    public static StatusEventV1 InstallationWarning(
        Company company, ErpBranch branch, string reasonCode, int sequence, DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(company);
        ArgumentNullException.ThrowIfNull(branch);
        var label = LabelCatalogue.Resolve(reasonCode);
        return new StatusEventV1
        {
            StatusEventId = StatusEventId.ForWarning(company.CompanyId, reasonCode, observedAtUtc),
            Kind = StatusKind.Warning,
            Mode = WireMap.Mode(company.Mode),
            CompanyId = company.CompanyId,
            Dic = branch.Dic,
            ModuleId = WireMap.Module(branch.Module),
            ReasonCode = reasonCode,
            ReasonLabelSk = label.Sk,
            ReasonLabelEn = label.En,
            ObservedAtUtc = observedAtUtc,
            Sequence = sequence,
        };
    }

    /// <summary>The fields every outbound event shares; a warning until the caller says otherwise.</summary>
    private static StatusEventV1 Outbound(OutboundDocument document, string? reasonCode)
    {
        var label = reasonCode is null ? null : LabelCatalogue.Resolve(reasonCode);
        return new StatusEventV1
        {
            StatusEventId = string.Empty,
            Kind = StatusKind.Warning,
            Direction = StatusDirection.Outbound,
            Mode = WireMap.Mode(document.Company.Mode),
            CompanyId = document.Company.CompanyId,
            Dic = document.Branch.Dic,
            ModuleId = WireMap.Module(document.Branch.Module),
            ErpDocumentId = document.ErpDocumentId,
            InvoiceNumber = document.InvoiceNumber,
            IdempotencyKey = document.IdempotencyKey,
            DocumentId = document.DocumentId?.ToString("D", CultureInfo.InvariantCulture),
            InvoiceUuid = document.InvoiceUuid,
            ReasonCode = reasonCode,
            ReasonLabelSk = label?.Sk,
            ReasonLabelEn = label?.En,
            ObservedAtUtc = default,
            Sequence = 0,
        };
    }
}
