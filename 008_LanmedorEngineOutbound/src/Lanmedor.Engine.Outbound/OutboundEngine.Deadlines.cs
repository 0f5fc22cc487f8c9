/*
 * Warns when an open, not-yet-accepted row's delivery deadline is at risk, at most once per
 * document. The round step takes the engine gate, lists open rows and runs a per-row check for
 * each Claimed, Submitting or RetryPending row without a document id. The per-row check first
 * looks for the document's marker, then reads and caches the issue date and asks the deadline
 * calculator. When a warning is due, it commits the warning records and the outbox row together,
 * then raises the alert.
 */
using Microsoft.Data.Sqlite;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Deadline;
using Lanmedor.Core.Naming;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using Rp.Xml;

namespace Lanmedor.Engine.Outbound;

public sealed partial class OutboundEngine
{
    /// <summary>
    /// Watches the delivery deadline of every open row that has no document
    /// id yet: when the deadline is at risk, one warning per document is
    /// recorded, queued as a status event and raised as an alert.
    /// </summary>
    public async Task WatchDeadlinesAsync(CancellationToken cancellationToken)
    {
        // Serializes this step with the other round steps that share the engine's in-memory state.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<OutboundItemRow> open;
            // The reader is disposed before the per-row steps open their own connections and
            // transactions.
            await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                open = await OutboundItemRepository.ListOpenAsync(reader, cancellationToken).ConfigureAwait(false);
            }

            foreach (OutboundItemRow row in open.Where(r => r.DocumentId is null
                && r.Status is OutboundItemStatus.Claimed or OutboundItemStatus.Submitting or OutboundItemStatus.RetryPending))
            {
                // A refused plan or a classified file fault only skips this row. The result is
                // ignored, so the row is checked again next round.
                await TryItemStepAsync(() => WatchDeadlineAsync(row, cancellationToken)).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> WatchDeadlineAsync(OutboundItemRow row, CancellationToken cancellationToken)
    {
        // The marker is keyed by document, e.g. key "k1" gives "deadline_at_risk_c2@k1".
        string marker = DeadlineMarker(row.IdempotencyKey);
        await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // An existing marker means this document was already warned, so it is never warned
            // twice.
            if (await WarningStateRepository.GetAsync(reader, row.CompanyId, marker, cancellationToken).ConfigureAwait(false) is not null)
            {
                return true;
            }
        }

        // A null issue date is cached as well, so an unreadable date does not cause the XML to be
        // read every round.
        if (!_issueDates.TryGetValue(row.Id, out DateOnly? issueDate))
        {
            byte[] xml = await _fs
                .ReadAllBytesAsync(FileNaming.JoinUnderRoot(ClaimDirectoryOf(row.ClaimId), row.XmlFileName), SafeXml.MaxBytes,
                    cancellationToken)
                .ConfigureAwait(false);
            issueDate = InvoiceFields.ReadIssueDate(xml);
            _issueDates[row.Id] = issueDate;
        }

        DeadlineCheck check = _deadline.Evaluate(issueDate, row.CreatedAtUtc);
        // When no warning is due, or no document can be built from the row, nothing is written and
        // the row is evaluated again next round.
        if (!check.WarnNow || Document(row, null) is not { } document)
        {
            return true;
        }

        DateTimeOffset now = Now();
        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            // The sequence returned for the company-wide code numbers the status event.
            int sequence = await WarningStateRepository
                .RecordAsync(unitOfWork, row.CompanyId, "deadline_at_risk_c2", now, now, cancellationToken)
                .ConfigureAwait(false);
            // The marker commits with the event, so a failure before the commit leaves no marker
            // and the warning is retried.
            await WarningStateRepository.RecordAsync(unitOfWork, row.CompanyId, marker, now, now, cancellationToken)
                .ConfigureAwait(false);
            StatusEventV1 warning = StatusEvents.DocumentWarning(document, "deadline_at_risk_c2", sequence, now);
            await StatusOutboxRepository
                .TryEnqueueAsync(unitOfWork, Draft(warning, document, StatusEventKind.Warning, null, null), now, cancellationToken)
                .ConfigureAwait(false);
            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The alert is raised only after the commit.
        await AlertAsync("deadline_at_risk_c2", row.CompanyId, AlertSeverity.Warning, cancellationToken).ConfigureAwait(false);
        return true;
    }

    internal static string DeadlineMarker(string idempotencyKey) => "deadline_at_risk_c2@" + idempotencyKey;
}
