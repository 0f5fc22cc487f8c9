/*
 * Stores and reads rows of the outbound_item SQLite table, which follow each queued item through
 * its status changes. Write methods take a unit of work and attach its transaction to each
 * command, so several writes can commit or roll back together. Read methods take a bare connection
 * and set no transaction on their commands. Statuses and other enums are stored as their member
 * names, and timestamps as SqlTime.Format text. Every SELECT shares one column list, which the
 * positional Read mapper decodes, and finished rows are later closed by EndTrackingAsync and
 * deleted by PurgeCompletedAsync.
 */
using Microsoft.Data.Sqlite;

using Lanmedor.Core.Domain;
using Lanmedor.Queue.Model;

namespace Lanmedor.Queue.Repositories;

public static class OutboundItemRepository
{
    /// <summary>
    /// Read decodes these columns by position, so adding, removing or reordering a column here
    /// needs the same change in Read. Queries append their WHERE clause to this text, which is why
    /// it ends without a semicolon.
    /// </summary>
    private const string SelectSql = """
        SELECT id, claim_id, company_id, module_id, dic, erp_document_id, invoice_number, idempotency_key,
               xml_file_name, document_id, invoice_uuid, status, transient_attempts, next_attempt_at_utc,
               last_error_code, created_at_utc, updated_at_utc, completed_at_utc, accepted_at_utc, tracking_end
        FROM outbound_item
        """;

    /// <summary>
    /// Inserts a new row as Claimed with zero transient attempts, with created and updated times
    /// set to the same instant. The nullable columns it omits stay NULL. The batch then selects
    /// last_insert_rowid() on the same connection, which yields the new row's id.
    /// </summary>
    public static async Task<long> InsertAsync(RpQueueUnitOfWork unitOfWork, NewOutboundItem item, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(item);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            INSERT INTO outbound_item
                (claim_id, company_id, module_id, dic, erp_document_id, invoice_number, idempotency_key,
                 xml_file_name, status, transient_attempts, created_at_utc, updated_at_utc)
            VALUES
                ($claimId, $companyId, $module, $dic, $erpDocumentId, $invoiceNumber, $idempotencyKey,
                 $xmlFileName, $status, 0, $now, $now);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$claimId", item.ClaimId);
        command.Parameters.AddWithValue("$companyId", item.CompanyId);
        // Stored as the enum member name, which Read parses back with Enum.Parse, so renaming a
        // ModuleId member makes existing rows unreadable.
        command.Parameters.AddWithValue("$module", item.Module.ToString());
        command.Parameters.AddWithValue("$dic", item.Dic);
        command.Parameters.AddWithValue("$erpDocumentId", item.ErpDocumentId);
        command.Parameters.AddWithValue("$invoiceNumber", item.InvoiceNumber);
        command.Parameters.AddWithValue("$idempotencyKey", item.IdempotencyKey);
        command.Parameters.AddWithValue("$xmlFileName", item.XmlFileName);
        command.Parameters.AddWithValue("$status", OutboundItemStatus.Claimed.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));

        var id = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns integers as Int64, so a successful insert matches the long pattern; any
        // other result, including null, throws instead of returning a bogus id.
        return id is long value ? value : throw new InvalidOperationException("queue_insert_returned_no_id");
    }

    /// <summary>
    /// Changes only status and updated time, and does not check which status the row had before.
    /// </summary>
    public static Task SetSubmittingAsync(RpQueueUnitOfWork unitOfWork, long id, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
        SetStatusAsync(unitOfWork, id, OutboundItemStatus.Submitting, nowUtc, cancellationToken);

    /// <summary>
    /// Stores the document id and marks the row Accepted. COALESCE keeps the first acceptance time,
    /// so a repeated call refreshes document_id and updated_at_utc but leaves accepted_at_utc as it
    /// was. A null or empty documentId throws before any SQL runs.
    /// </summary>
    public static async Task SetDocumentIdAsync(RpQueueUnitOfWork unitOfWork, long id, string documentId, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentException.ThrowIfNullOrEmpty(documentId);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            UPDATE outbound_item
            SET document_id = $documentId, status = $status, updated_at_utc = $now,
                accepted_at_utc = COALESCE(accepted_at_utc, $now)
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$documentId", documentId);
        command.Parameters.AddWithValue("$status", OutboundItemStatus.Accepted.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets only the invoice UUID and updated time and leaves the status unchanged. A null or empty
    /// value throws first.
    /// </summary>
    public static async Task SetInvoiceUuidAsync(RpQueueUnitOfWork unitOfWork, long id, string invoiceUuid, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentException.ThrowIfNullOrEmpty(invoiceUuid);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = "UPDATE outbound_item SET invoice_uuid = $invoiceUuid, updated_at_utc = $now WHERE id = $id;";
        command.Parameters.AddWithValue("$invoiceUuid", invoiceUuid);
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets Archived but leaves completed_at_utc NULL, so a row with a document id stays in
    /// ListTrackedAsync results until EndTrackingAsync closes it.
    /// </summary>
    public static async Task MarkArchivedAsync(RpQueueUnitOfWork unitOfWork, long id, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            UPDATE outbound_item
            SET status = $status, updated_at_utc = $now
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$status", OutboundItemStatus.Archived.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A guarded, one-time transition: only an Archived row whose completed_at_utc is still NULL is
    /// changed. It returns true when exactly one row changed. It returns false when the id is
    /// missing, the row is not Archived, or tracking already ended. A second call for the same id
    /// therefore returns false, because the first call set completed_at_utc.
    /// </summary>
    public static async Task<bool> EndTrackingAsync(RpQueueUnitOfWork unitOfWork, long id, OutboundTrackingEnd end, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            UPDATE outbound_item
            SET completed_at_utc = $now, tracking_end = $end, updated_at_utc = $now
            WHERE id = $id AND status = $archived AND completed_at_utc IS NULL;
            """;
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$end", end.ToString());
        command.Parameters.AddWithValue("$archived", OutboundItemStatus.Archived.ToString());
        command.Parameters.AddWithValue("$id", id);

        var changed = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return changed == 1;
    }

    /// <summary>
    /// Stores the attempt count exactly as the caller passes it; the count is not incremented here,
    /// so the caller must supply the new total.
    /// </summary>
    public static async Task RecordRetryPendingAsync(RpQueueUnitOfWork unitOfWork, long id, int transientAttempts, DateTimeOffset nextAttemptAtUtc, string? lastErrorCode, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            UPDATE outbound_item
            SET status = $status, transient_attempts = $attempts, next_attempt_at_utc = $next,
                last_error_code = $errorCode, updated_at_utc = $now
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$status", OutboundItemStatus.RetryPending.ToString());
        command.Parameters.AddWithValue("$attempts", transientAttempts);
        // ListDueForRetryAsync compares this text with <= against another SqlTime.Format value, so
        // picking due rows relies on that text ordering the same way as the times it encodes.
        command.Parameters.AddWithValue("$next", SqlTime.Format(nextAttemptAtUtc));
        // A null code is passed as DBNull.Value so the column is written as SQL NULL.
        command.Parameters.AddWithValue("$errorCode", (object?)lastErrorCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the row Error and stamps completed_at_utc. That removes the row from ListOpenAsync and
    /// ListTrackedAsync and makes it eligible for PurgeCompletedAsync. There is no status guard, so
    /// each call overwrites the completion time.
    /// </summary>
    public static async Task MoveToErrorAsync(RpQueueUnitOfWork unitOfWork, long id, string? lastErrorCode, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            UPDATE outbound_item
            SET status = $status, last_error_code = $errorCode, updated_at_utc = $now, completed_at_utc = $now
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$status", OutboundItemStatus.Error.ToString());
        command.Parameters.AddWithValue("$errorCode", (object?)lastErrorCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by status-only transitions. It does not check unitOfWork itself and relies on its
    /// callers to pass a usable one.
    /// </summary>
    private static async Task SetStatusAsync(RpQueueUnitOfWork unitOfWork, long id, OutboundItemStatus status, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = "UPDATE outbound_item SET status = $status, updated_at_utc = $now WHERE id = $id;";
        command.Parameters.AddWithValue("$status", status.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the row with this id, or null when no row matches.
    /// </summary>
    public static async Task<OutboundItemRow?> FindByIdAsync(SqliteConnection reader, long id, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        return await result.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(result) : null;
    }

    /// <summary>
    /// Returns only the first row the reader yields. With no ORDER BY, which row comes first is not
    /// defined if claim_id repeats.
    /// </summary>
    public static async Task<OutboundItemRow?> FindByClaimIdAsync(SqliteConnection reader, string claimId, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE claim_id = $claimId;";
        command.Parameters.AddWithValue("$claimId", claimId);
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        return await result.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(result) : null;
    }

    /// <summary>
    /// The idempotency key is scoped per company: the same key under two company ids matches two
    /// separate rows.
    /// </summary>
    public static async Task<OutboundItemRow?> FindByIdempotencyKeyAsync(SqliteConnection reader, string companyId, string idempotencyKey, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE company_id = $companyId AND idempotency_key = $key;";
        command.Parameters.AddWithValue("$companyId", companyId);
        command.Parameters.AddWithValue("$key", idempotencyKey);
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        return await result.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(result) : null;
    }

    /// <summary>
    /// Selects every Submitting row in id order. The query itself does not test document_id;
    /// SetDocumentIdAsync is what moves a row out of Submitting when it stores a document id.
    /// </summary>
    public static Task<IReadOnlyList<OutboundItemRow>> ListSubmittingWithoutDocumentIdAsync(SqliteConnection reader, CancellationToken cancellationToken) =>
        ListByStatusAsync(reader, OutboundItemStatus.Submitting, cancellationToken);

    /// <summary>
    /// Selects Accepted rows in id order. MarkArchivedAsync takes rows out of this set.
    /// </summary>
    public static Task<IReadOnlyList<OutboundItemRow>> ListAcceptedNotArchivedAsync(SqliteConnection reader, CancellationToken cancellationToken) =>
        ListByStatusAsync(reader, OutboundItemStatus.Accepted, cancellationToken);

    /// <summary>
    /// Returns every row whose status is neither Archived nor Error, in id order, which is
    /// insertion order. This includes Claimed, Submitting, Accepted and RetryPending rows.
    /// </summary>
    public static async Task<IReadOnlyList<OutboundItemRow>> ListOpenAsync(SqliteConnection reader, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE status NOT IN ($archived, $error) ORDER BY id;";
        command.Parameters.AddWithValue("$archived", OutboundItemStatus.Archived.ToString());
        command.Parameters.AddWithValue("$error", OutboundItemStatus.Error.ToString());
        return await ReadAllAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rows qualify only while they have a document id, have no completion time, and are Accepted
    /// or Archived. EndTrackingAsync and MoveToErrorAsync set completed_at_utc, and that drops a
    /// row from this list.
    /// </summary>
    public static async Task<IReadOnlyList<OutboundItemRow>> ListTrackedAsync(SqliteConnection reader, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE document_id IS NOT NULL AND completed_at_utc IS NULL AND status IN ($accepted, $archived) ORDER BY id;";
        command.Parameters.AddWithValue("$accepted", OutboundItemStatus.Accepted.ToString());
        command.Parameters.AddWithValue("$archived", OutboundItemStatus.Archived.ToString());
        return await ReadAllAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads every row into a list before returning, so the reader is disposed on return. No
    /// matches give an empty list, never null.
    /// </summary>
    private static async Task<IReadOnlyList<OutboundItemRow>> ReadAllAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<OutboundItemRow>();
        while (await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(Read(result));
        }

        return rows;
    }

    /// <summary>
    /// Returns RetryPending rows whose next attempt time is due, earliest first. With now at 10:00,
    /// rows due at 09:59 and 09:58 come back as 09:58 then 09:59, and a row due at 10:01 is left
    /// out. Rows with a NULL next attempt time never match, because comparing NULL yields no truth.
    /// </summary>
    public static async Task<IReadOnlyList<OutboundItemRow>> ListDueForRetryAsync(SqliteConnection reader, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE status = $status AND next_attempt_at_utc <= $now ORDER BY next_attempt_at_utc;";
        command.Parameters.AddWithValue("$status", OutboundItemStatus.RetryPending.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<OutboundItemRow>();
        while (await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(Read(result));
        }

        return rows;
    }

    /// <summary>
    /// Deletes every row completed at or before the cutoff, whether it ended in Error or through
    /// EndTrackingAsync. It returns how many rows were deleted. Rows without a completion time are
    /// never purged, whatever their age.
    /// </summary>
    public static async Task<int> PurgeCompletedAsync(RpQueueUnitOfWork unitOfWork, DateTimeOffset cutoffUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        // A row completed exactly at the cutoff is deleted too, because the comparison is <=.
        command.CommandText = "DELETE FROM outbound_item WHERE completed_at_utc IS NOT NULL AND completed_at_utc <= $cutoff;";
        command.Parameters.AddWithValue("$cutoff", SqlTime.Format(cutoffUtc));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the single-status list methods; results are in id order.
    /// </summary>
    private static async Task<IReadOnlyList<OutboundItemRow>> ListByStatusAsync(SqliteConnection reader, OutboundItemStatus status, CancellationToken cancellationToken)
    {
        await using var command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE status = $status ORDER BY id;";
        command.Parameters.AddWithValue("$status", status.ToString());
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<OutboundItemRow>();
        while (await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(Read(result));
        }

        return rows;
    }

    /// <summary>
    /// Maps columns by position in SelectSql order. Only the columns that can be NULL are checked
    /// with IsDBNull; these are document id, invoice UUID, next attempt, last error, completed,
    /// accepted and tracking end. The rest are read directly, so a NULL in any of them throws.
    /// Enum.Parse also throws when the stored text names no member of the enum.
    /// </summary>
    private static OutboundItemRow Read(SqliteDataReader reader) =>
        new(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetString(2),
            Enum.Parse<ModuleId>(reader.GetString(3)),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8),
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            Enum.Parse<OutboundItemStatus>(reader.GetString(11)),
            reader.GetInt32(12),
            reader.IsDBNull(13) ? null : SqlTime.Parse(reader.GetString(13)),
            reader.IsDBNull(14) ? null : reader.GetString(14),
            SqlTime.Parse(reader.GetString(15)),
            SqlTime.Parse(reader.GetString(16)),
            reader.IsDBNull(17) ? null : SqlTime.Parse(reader.GetString(17)),
            reader.IsDBNull(18) ? null : SqlTime.Parse(reader.GetString(18)),
            reader.IsDBNull(19) ? null : Enum.Parse<OutboundTrackingEnd>(reader.GetString(19)));
}
