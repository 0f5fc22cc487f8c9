/*
 * Records outbound axis-state changes and turns each real change into a status outbox row.
 * ReadProgressAsync loads an item's current progress for one axis on its own reader connection.
 * EmitIfChangedAsync passes that progress and a new observation to AxisTracker, and writes through
 * the caller's unit of work only when the tracker reports a change: first the axis state, then an
 * outbox draft. Document rebuilds the company and branch a row belongs to, and Draft copies the
 * event and document fields into the draft.
 */
using Microsoft.Data.Sqlite;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Lanes;
using Lanmedor.Core.Mapping;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using AxisState = Lanmedor.Core.Domain.AxisState;

namespace Lanmedor.Engine.Outbound;

public sealed partial class OutboundEngine
{
    /// <summary>
    /// Returns null when the item has no stored row for this axis. EmitIfChangedAsync then hands
    /// that null to the tracker as the current progress.
    /// </summary>
    private async Task<AxisProgress?> ReadProgressAsync(long itemId, Axis axis, CancellationToken cancellationToken)
    {
        // The connection is disposed when the method returns and sits outside any unit of work.
        // EmitIfChangedAsync later checks that the sequence has not moved since this read.
        await using SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false);
        AxisStateRow? state = await AxisStateRepository.GetAsync(reader, itemId, axis, cancellationToken).ConfigureAwait(false);
        return state is null ? null : new AxisProgress(state.State, state.ConfirmedByRecipient, state.Sequence);
    }

    /// <summary>
    /// The joint transition (§4.10 status outbox): advance the axis through
    /// the tracker, upsert the axis-state row, and enqueue one status_outbox
    /// row only for an actual local change. Duplicate or unchanged
    /// deliveries project nothing.
    /// </summary>
    private async Task<AxisProgress?> EmitIfChangedAsync(
        RpQueueUnitOfWork unitOfWork,
        OutboundItemRow row,
        AxisProgress? current,
        AxisObservation observation,
        string? documentId,
        CancellationToken cancellationToken)
    {
        AxisProgress? next = AxisTracker.Advance(current, observation);
        // A null from the tracker means the observation changes nothing. No row is written, and
        // the caller gets back the progress it passed in.
        if (next is null)
        {
            return current;
        }

        DateTimeOffset now = Now();
        int sequence = await AxisStateRepository
            .AdvanceAsync(unitOfWork, row.Id, observation.Axis, next.State, next.ConfirmedByRecipient, now, cancellationToken)
            .ConfigureAwait(false);

        // AdvanceAsync returns the row's actual sequence; it must be the one
        // the tracker computed, or the event id would not match.
        if (sequence != next.Sequence)
        {
            // This throws before the outbox enqueue, so no event is ever written with a sequence
            // the tracker did not compute.
            throw new InvalidOperationException("An axis sequence moved between its read and its advance.");
        }

        OutboundDocument? document = Document(row, documentId);
        // If no document can be rebuilt, the axis state has still advanced, but only a log entry
        // records it and no outbox row is enqueued.
        if (document is not null)
        {
            StatusEventV1 statusEvent = StatusEvents.OutboundState(
                document, observation.Axis, next.State,
                sequence, now,
                observation.OccurredAtUtc, next.ConfirmedByRecipient,
                observation.ReasonCode);

            StatusOutboxDraft draft = Draft(statusEvent, document, StatusEventKind.State, observation.Axis, next.State);
            // The enqueue's result is not checked, and next is returned either way.
            await StatusOutboxRepository.TryEnqueueAsync(unitOfWork, draft, now, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            LogEventWithoutBranch(row.Id);
        }

        return next;
    }

    /// <summary>A branch that no longer parses records the local event but has no file to write.</summary>
    private OutboundDocument? Document(OutboundItemRow row, string? documentId)
    {
        // A failed parse and a null branch both yield no document.
        if (!ClaimId.TryParse(row.ClaimId, out ErpBranch? branch) || branch is null)
        {
            return null;
        }

        Company? company = _layout.CompanyFor(branch.Module, branch.Dic);
        // The ordinal comparison requires the layout's company for this branch to carry exactly
        // the id stored on the row. A missing company, or one with a different id, yields no
        // document.
        if (company is null || !string.Equals(company.CompanyId, row.CompanyId, StringComparison.Ordinal))
        {
            return null;
        }

        // A null or unparseable document id or invoice id becomes a null UUID instead of failing
        // the build.
        return new OutboundDocument(
            company,
            branch,
            row.ErpDocumentId,
            row.InvoiceNumber,
            row.IdempotencyKey,
            Guid.TryParse(documentId, out Guid documentUuid) ? documentUuid : null,
            Guid.TryParse(row.InvoiceUuid, out Guid uuid) ? uuid : null);
    }

    /// <summary>Projects a status event of an outbound document into its outbox row.</summary>
    private static StatusOutboxDraft Draft(StatusEventV1 statusEvent, OutboundDocument document, StatusEventKind kind,
        Axis? axis, AxisState? state)
        => new(
            statusEvent.StatusEventId,
            document.Company.CompanyId,
            document.Branch.Module,
            document.Branch.Dic,
            kind,
            Direction.Outbound,
            document.Company.Mode,
            statusEvent.ErpDocumentId,
            statusEvent.InvoiceNumber,
            statusEvent.IdempotencyKey,
            statusEvent.DocumentId,
            statusEvent.InvoiceUuid?.ToString("D"),
            axis,
            state,
            statusEvent.ConfirmedByRecipient,
            statusEvent.ReasonCode,
            statusEvent.ReasonLabelSk,
            statusEvent.ReasonLabelEn,
            statusEvent.OccurredAtUtc,
            statusEvent.ObservedAtUtc,
            statusEvent.Sequence);
}
