using Microsoft.Data.Sqlite;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Lanes;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using AxisState = Lanmedor.Core.Domain.AxisState;

namespace Lanmedor.Engine.Outbound;

/// <remarks>
/// Drains the engine's canonical status outbox into the status folders — one
/// drain step per row, each its own short transaction (SCHEMA.md §4.10).
/// MarkWritten commits only after the durable file, so a crash between the
/// two re-writes byte-identical content on the next pass. Each draft is
/// rebound to its branch and document identity from the queue; a row whose
/// fields no longer resolve is left pending rather than written wrong.
/// </remarks>
public sealed partial class OutboundEngine
{
    /// <summary>
    /// Drains up to one batch of pending outbound rows in order and ends.
    /// </summary>
    public async Task DrainStatusOutboxAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<StatusOutboxRow> pending;
            await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows of other directions are listed too and use up batch slots.
                pending = await StatusOutboxRepository
                    .ListPendingAsync(reader, _options.OutboxDrainBatch, cancellationToken).ConfigureAwait(false);
            }

            // Only outbound rows are written here; other directions stay pending.
            foreach (StatusOutboxRow outboxRow in pending.Where(r => r.Draft.Direction == Direction.Outbound))
            {
                await TryItemStepAsync(() => DrainOneAsync(outboxRow, cancellationToken)).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>True when the row was written; false when it was left for a later pass.</summary>
    private async Task<bool> DrainOneAsync(StatusOutboxRow outboxRow, CancellationToken cancellationToken)
    {
        StatusOutboxDraft draft = outboxRow.Draft;
        // The row is left pending and logged again on every pass until the fields exist.
        if (draft.IdempotencyKey is null || draft.ErpDocumentId is null || draft.InvoiceNumber is null)
        {
            LogOutboxSkipped(outboxRow.Id, "document_fields_missing");
            return false;
        }

        OutboundItemRow? row;
        await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // Looked up by company and key, so the draft is rebound to the current queue row.
            row = await OutboundItemRepository.FindByIdempotencyKeyAsync(reader, draft.CompanyId, draft.IdempotencyKey, cancellationToken)
                .ConfigureAwait(false);
        }

        OutboundDocument? document = row is null ? null : Document(row, draft.DocumentId);
        // A draft whose branch no longer matches the queue row is not written, so no status lands
        // in the wrong branch folder.
        if (document is null || document.Branch.Module != draft.BranchModule
            || !string.Equals(document.Branch.Dic, draft.BranchDic, StringComparison.Ordinal))
        {
            LogOutboxSkipped(outboxRow.Id, "branch_unresolved");
            return false;
        }

        // The row carries the invoiceUuid as known when it was stamped:
        // the draft is rebound from the queue but the UUID stays the stamped one
        // (its event id already hashed).
        var bound = document with { InvoiceUuid = Guid.TryParse(draft.InvoiceUuid, out Guid draftUuid) ? draftUuid : null };

        StatusEventV1? statusEvent = draft.Kind switch
        {
            StatusEventKind.State when draft.Axis is { } axis && draft.State is { } state
                => StatusEvents.OutboundState(bound, axis, state, draft.Sequence, draft.ObservedAtUtc, draft.OccurredAtUtc,
                    draft.ConfirmedByRecipient, draft.ReasonCode),
            StatusEventKind.Warning when draft.ReasonCode is { } warningCode
                => StatusEvents.DocumentWarning(bound, warningCode, draft.Sequence, draft.ObservedAtUtc),
            _ => throw new InvalidOperationException("An outbox row has neither a state nor a warning shape."),
        };

        // The recomputed event id must equal the stored one. Otherwise the file would carry
        // different content under the same id.
        if (!string.Equals(statusEvent.StatusEventId, draft.StatusEventId, StringComparison.Ordinal))
        {
            LogOutboxSkipped(outboxRow.Id, "event_id_mismatch");
            return false;
        }

        // A rejected submission's status goes to ERROR beside its archived XML;
        // every other status goes to STATUS.
        bool rejected = draft.Kind == StatusEventKind.State
            && draft.Axis == Axis.Submit && draft.State == AxisState.Rejected;
        MasterFolder folder = rejected ? MasterFolder.Error : MasterFolder.Status;
        // The status file's base name is the XML name without its extension. Row is non-null here
        // because a document was derived from it.
        await _statusWriter.WriteAsync(folder, bound.Branch, Path.GetFileNameWithoutExtension(row!.XmlFileName), statusEvent,
            cancellationToken).ConfigureAwait(false);
        // Hard-stop seam (SL-K8): the durable write is down, MarkWrittenAsync not.
        _crash.Hit("outbound.after-status-file-write");

        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            // Marked only after the file is durable. A crash before this commit rewrites the same
            // file on the next pass.
            await StatusOutboxRepository.MarkWrittenAsync(unitOfWork, outboxRow.Id, Now(), cancellationToken).ConfigureAwait(false);
            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return true;
    }
}
