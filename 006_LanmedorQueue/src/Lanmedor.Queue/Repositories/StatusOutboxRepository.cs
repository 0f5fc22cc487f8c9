using Microsoft.Data.Sqlite;
using Lanmedor.Core.Domain;
using Lanmedor.Queue.Model;

namespace Lanmedor.Queue.Repositories;

/// <summary>
/// Repository mapping <c>status_outbox</c> rows — the change feed awaiting the hub write.
/// Mutation methods run on the caller's active transaction; the readers take an explicit
/// <c>SqliteConnection</c>.
/// </summary>
public static class StatusOutboxRepository
{
    private const string SelectSql =
        """
        SELECT id, status_event_id, company_id, branch_module_id, branch_dic, kind, direction, mode,
               erp_document_id, invoice_number, idempotency_key, document_id, invoice_uuid, axis, state,
               confirmed_by_recipient, reason_code, reason_label_sk, reason_label_en, occurred_at_utc,
               observed_at_utc, sequence, created_at_utc, written_at_utc
        FROM status_outbox
        """;

    /// <summary>
    /// Appends the draft to the outbox if its id is not already present, returning whether
    /// the insert happened. Re-enqueueing an existing id is a no-op.
    /// </summary>
    /// <param name="unitOfWork">Unit of work providing the open transaction.</param>
    /// <param name="draft">The feed row to append.</param>
    /// <param name="nowUtc">Current UTC time (injected for determinism).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns><c>true</c> when a new row was inserted; <c>false</c> when the id was already queued.</returns>
    public static async Task<bool> TryEnqueueAsync(
        RpQueueUnitOfWork unitOfWork, StatusOutboxDraft draft, DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(draft);

        const string sql =
            """
            INSERT INTO status_outbox
                (status_event_id, company_id, branch_module_id, branch_dic, kind, direction, mode,
                 erp_document_id, invoice_number, idempotency_key, document_id, invoice_uuid, axis, state,
                 confirmed_by_recipient, reason_code, reason_label_sk, reason_label_en, occurred_at_utc,
                 observed_at_utc, sequence, created_at_utc)
            VALUES
                ($statusEventId, $companyId, $branchModule, $branchDic, $kind, $direction, $mode,
                 $erpDocumentId, $invoiceNumber, $idempotencyKey, $documentId, $invoiceUuid, $axis, $state,
                 $confirmed, $reasonCode, $reasonLabelSk, $reasonLabelEn, $occurredAt, $observedAt, $sequence, $now)
            ON CONFLICT (status_event_id) DO NOTHING;
            """;

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$statusEventId", draft.StatusEventId);
        command.Parameters.AddWithValue("$companyId", draft.CompanyId);
        command.Parameters.AddWithValue("$branchModule", draft.BranchModule.ToString());
        command.Parameters.AddWithValue("$branchDic", draft.BranchDic);
        command.Parameters.AddWithValue("$kind", draft.Kind.ToString());
        command.Parameters.AddWithValue("$direction", (object?)draft.Direction?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$mode", draft.Mode.ToString());
        command.Parameters.AddWithValue("$erpDocumentId", (object?)draft.ErpDocumentId ?? DBNull.Value);
        command.Parameters.AddWithValue("$invoiceNumber", (object?)draft.InvoiceNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("$idempotencyKey", (object?)draft.IdempotencyKey ?? DBNull.Value);
        command.Parameters.AddWithValue("$documentId", (object?)draft.DocumentId ?? DBNull.Value);
        command.Parameters.AddWithValue("$invoiceUuid", (object?)draft.InvoiceUuid ?? DBNull.Value);
        command.Parameters.AddWithValue("$axis", (object?)draft.Axis?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$state", (object?)draft.State?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$confirmed", draft.ConfirmedByRecipient ? 1 : 0);
        command.Parameters.AddWithValue("$reasonCode", (object?)draft.ReasonCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$reasonLabelSk", (object?)draft.ReasonLabelSk ?? DBNull.Value);
        command.Parameters.AddWithValue("$reasonLabelEn", (object?)draft.ReasonLabelEn ?? DBNull.Value);
        command.Parameters.AddWithValue("$occurredAt", draft.OccurredAtUtc is { } occurred ? SqlTime.Format(occurred) : (object)DBNull.Value);
        command.Parameters.AddWithValue("$observedAt", SqlTime.Format(draft.ObservedAtUtc));
        command.Parameters.AddWithValue("$sequence", draft.Sequence);
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));

        var inserted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return inserted > 0;
    }

    /// <summary>
    /// Lists the oldest outbox rows still awaiting the hub write (no <c>written_at_utc</c>),
    /// up to <paramref name="limit"/>, in queue order.
    /// </summary>
    /// <param name="reader">Read-only connection.</param>
    /// <param name="limit">Maximum rows to return; must be positive.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Pending rows ordered by id ascending.</returns>
    public static async Task<IReadOnlyList<StatusOutboxRow>> ListPendingAsync(
        SqliteConnection reader, int limit, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        await using var command = reader.CreateCommand();
        command.CommandText =
            $"{SelectSql} WHERE written_at_utc IS NULL ORDER BY id LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", limit);
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<StatusOutboxRow>();
        while (await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(Read(result));
        }

        return rows;
    }

    /// <summary>Stamps an outbox row as written to the hub's status store.</summary>
    /// <param name="unitOfWork">Unit of work providing the open transaction.</param>
    /// <param name="id">The row's local queue id.</param>
    /// <param name="nowUtc">Current UTC time (injected for determinism).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public static async Task MarkWrittenAsync(
        RpQueueUnitOfWork unitOfWork, long id, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText =
            "UPDATE status_outbox SET written_at_utc = $now WHERE id = $id;";
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Purges outbox rows already written to the hub on or before <paramref name="cutoffUtc"/>,
    /// returning the deleted-row count.
    /// </summary>
    /// <param name="unitOfWork">Unit of work providing the open transaction.</param>
    /// <param name="cutoffUtc">Written rows stamped at or before this instant are purged.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The number of rows deleted.</returns>
    public static async Task<int> PurgeWrittenAsync(
        RpQueueUnitOfWork unitOfWork, DateTimeOffset cutoffUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText =
            "DELETE FROM status_outbox WHERE written_at_utc IS NOT NULL AND written_at_utc <= $cutoff;";
        command.Parameters.AddWithValue("$cutoff", SqlTime.Format(cutoffUtc));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static StatusOutboxRow Read(SqliteDataReader reader) =>
        new(
            reader.GetInt64(0),
            new StatusOutboxDraft(
                reader.GetString(1),
                reader.GetString(2),
                Enum.Parse<ModuleId>(reader.GetString(3)),
                reader.GetString(4),
                Enum.Parse<StatusEventKind>(reader.GetString(5)),
                reader.IsDBNull(6) ? null : Enum.Parse<Direction>(reader.GetString(6)),
                Enum.Parse<CompanyMode>(reader.GetString(7)),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12),
                reader.IsDBNull(13) ? null : Enum.Parse<Axis>(reader.GetString(13)),
                reader.IsDBNull(14) ? null : Enum.Parse<AxisState>(reader.GetString(14)),
                reader.GetInt32(15) != 0,
                reader.IsDBNull(16) ? null : reader.GetString(16),
                reader.IsDBNull(17) ? null : reader.GetString(17),
                reader.IsDBNull(18) ? null : reader.GetString(18),
                reader.IsDBNull(19) ? null : SqlTime.Parse(reader.GetString(19)),
                SqlTime.Parse(reader.GetString(20)),
                reader.GetInt32(21)),
            SqlTime.Parse(reader.GetString(22)),
            reader.IsDBNull(23) ? null : SqlTime.Parse(reader.GetString(23)));
}
