using Microsoft.Data.Sqlite;
using Lanmedor.Queue.Model;

namespace Lanmedor.Queue.Repositories;

/// <summary>
/// Repository mapping <c>quarantine_item</c> rows in the dead-letter queue.
/// Every write runs on the caller's active transaction.
/// </summary>
public static class QuarantineItemRepository
{
    private const string SelectSql =
        """
        SELECT id, leasing_company_id, document_id, transmission_id, sender_participant_id, receiver_participant_id,
               content_sha256, reason_code, status, quarantined_at_utc, resolved_at_utc
        FROM quarantine_item
        """;

    /// <summary>Dead-letters a received document, returning its row id.</summary>
    /// <param name="unitOfWork">Unit of work providing the open transaction.</param>
    /// <param name="item">The item to dead-letter.</param>
    /// <param name="nowUtc">Current UTC time (injected for determinism).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The quarantine row id.</returns>
    public static async Task<long> InsertAsync(
        RpQueueUnitOfWork unitOfWork, NewQuarantineItem item, DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(item);

        const string sql =
            """
            INSERT INTO quarantine_item
                (leasing_company_id, document_id, transmission_id, sender_participant_id, receiver_participant_id,
                 content_sha256, reason_code, status, quarantined_at_utc)
            VALUES
                ($leasingCompanyId, $documentId, $transmissionId, $senderId, $receiverId, $contentSha256,
                 $reasonCode, $status, $now)
            ON CONFLICT (leasing_company_id, document_id) DO UPDATE SET
                reason_code = excluded.reason_code
            WHERE quarantine_item.status = excluded.status;
            SELECT id FROM quarantine_item WHERE leasing_company_id = $leasingCompanyId AND document_id = $documentId;
            """;

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$leasingCompanyId", item.LeasingCompanyId);
        command.Parameters.AddWithValue("$documentId", item.DocumentId);
        command.Parameters.AddWithValue("$transmissionId", (object?)item.TransmissionId ?? DBNull.Value);
        command.Parameters.AddWithValue("$senderId", (object?)item.SenderParticipantId ?? DBNull.Value);
        command.Parameters.AddWithValue("$receiverId", (object?)item.ReceiverParticipantId ?? DBNull.Value);
        command.Parameters.AddWithValue("$contentSha256", (object?)item.ContentSha256 ?? DBNull.Value);
        command.Parameters.AddWithValue("$reasonCode", item.ReasonCode);
        command.Parameters.AddWithValue("$status", QuarantineStatus.Unresolved.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));

        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return scalar is long id ? id : throw new InvalidOperationException("queue_insert_returned_no_id");
    }

    /// <summary>Lists the unresolved quarantine items.</summary>
    /// <param name="reader">Read-only connection.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The unresolved items in quarantine order.</returns>
    public static async Task<IReadOnlyList<QuarantineItemRow>> ListUnresolvedAsync(
        SqliteConnection reader, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText =
            $"{SelectSql} WHERE status = $status ORDER BY id;";
        command.Parameters.AddWithValue("$status", QuarantineStatus.Unresolved.ToString());
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<QuarantineItemRow>();
        while (await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(Read(result));
        }

        return rows;
    }

    /// <summary>Marks a quarantine item resolved.</summary>
    /// <param name="unitOfWork">Unit of work providing the open transaction.</param>
    /// <param name="id">The quarantine row id.</param>
    /// <param name="nowUtc">Current UTC time (injected for determinism).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task.</returns>
    public static async Task MarkResolvedAsync(
        RpQueueUnitOfWork unitOfWork, long id, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText =
            "UPDATE quarantine_item SET status = $status, resolved_at_utc = $now WHERE id = $id;";
        command.Parameters.AddWithValue("$status", QuarantineStatus.Resolved.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Purges resolved quarantine rows resolved on or before <paramref name="cutoffUtc"/>,
    /// returning the deleted-row count.
    /// </summary>
    /// <param name="unitOfWork">Unit of work providing the open transaction.</param>
    /// <param name="cutoffUtc">Resolved rows resolved at or before this instant are purged.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The number of rows deleted.</returns>
    public static async Task<int> PurgeResolvedAsync(
        RpQueueUnitOfWork unitOfWork, DateTimeOffset cutoffUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText =
            """
            DELETE FROM quarantine_item
            WHERE status = $status AND resolved_at_utc IS NOT NULL AND resolved_at_utc <= $cutoff;
            """;
        command.Parameters.AddWithValue("$status", QuarantineStatus.Resolved.ToString());
        command.Parameters.AddWithValue("$cutoff", SqlTime.Format(cutoffUtc));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static QuarantineItemRow Read(SqliteDataReader reader) =>
        new(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.GetString(7),
            Enum.Parse<QuarantineStatus>(reader.GetString(8)),
            SqlTime.Parse(reader.GetString(9)),
            reader.IsDBNull(10) ? null : SqlTime.Parse(reader.GetString(10)));
}
