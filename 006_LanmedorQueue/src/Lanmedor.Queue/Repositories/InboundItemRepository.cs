using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Identity;
using Lanmedor.Queue.Model;

namespace Lanmedor.Queue.Repositories;

/// <summary>
/// The durable inbound-item queue (spec §8.1/§8.7). The queue is a PLAIN TABLE in the ROLLBACK-journaled store
/// (design D14): no delivery-store companion table, no batch claim. Items are inserted in the "stored" axis
/// state and terminal acknowledgement is recorded.
/// </summary>
public static class InboundItemRepository
{
    /// <summary>
    /// Column order here is the ordinal contract for Read. Index 0 is id and 17 is
    /// completed_at_utc, so adding, removing or moving a column means renumbering every GetX call
    /// there.
    /// </summary>
    private const string SelectSql = """
        SELECT id, company_id, document_id, transmission_id, sender_participant_id, receiver_participant_id,
               content_sha256, module_id, dic, issue_date, year_source, invoice_number, xml_file_name, status,
               received_at_utc, stored_at_utc, acknowledged_at_utc, completed_at_utc
        FROM inbound_item
        """;

    /// <summary>The item for one document of one company, or <see langword="null"/>.</summary>
    public static async Task<InboundItemRow?> FindAsync(
        SqliteConnection reader, string companyId, string documentId, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = reader.CreateCommand();
        command.CommandText = SelectSql + " WHERE company_id = $companyId AND document_id = $documentId;";
        command.Parameters.AddWithValue("$companyId", companyId);
        command.Parameters.AddWithValue("$documentId", documentId);
        await using SqliteDataReader result =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // The summary treats company and document as identifying one item, so only the first row
        // read is returned.
        return await result.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(result) : null;
    }

    /// <summary>
    /// Whether the saved-file name is already used by ANY item of this module/DIC/company, whatever its status.
    /// The name participates in the component-unique saved-file appearance, so it must stay unique for the
    /// item's whole retention (design D5, spec §7.1).
    /// </summary>
    public static async Task<bool> XmlFileNameInUseAsync(
        SqliteConnection reader, string companyId, ModuleId module, string dic, string xmlFileName,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = reader.CreateCommand();
        // Status is deliberately not filtered, because acknowledged items still hold their name
        // until purged. LIMIT 1 is used because only existence matters.
        command.CommandText = "SELECT 1 FROM inbound_item WHERE company_id = $companyId AND module_id = $module "
            + "AND dic = $dic AND xml_file_name = $xmlFileName LIMIT 1;";
        command.Parameters.AddWithValue("$companyId", companyId);
        command.Parameters.AddWithValue("$module", module.ToString());
        command.Parameters.AddWithValue("$dic", dic);
        command.Parameters.AddWithValue("$xmlFileName", xmlFileName);
        // ExecuteScalarAsync yields null when no row matches. Any returned value means the name is
        // taken.
        object? found = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return found is not null;
    }

    /// <summary>Inserts a newly stored item and returns its queue id.</summary>
    public static async Task<long> InsertStoredAsync(
        RpQueueUnitOfWork unitOfWork, NewInboundItem item, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(item);

        await using SqliteCommand command = unitOfWork.Connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
        // unless Transaction is set. Setting it also makes the insert commit or roll back with the
        // rest of the unit of work.
        command.Transaction = unitOfWork.Transaction;
        // The row is inserted and its rowid is read back in one command on the same connection.
        // last_insert_rowid() is per-connection, so splitting this or using another connection
        // could return a different row's id.
        command.CommandText = """
            INSERT INTO inbound_item
                (company_id, document_id, transmission_id, sender_participant_id, receiver_participant_id,
                 content_sha256, module_id, dic, issue_date, year_source, invoice_number, xml_file_name,
                 status, received_at_utc, stored_at_utc)
            VALUES
                ($companyId, $documentId, $transmissionId, $senderId, $receiverId, $contentSha256, $module,
                 $dic, $issueDate, $yearSource, $invoiceNumber, $xmlFileName, $status, $now, $now);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$companyId", item.CompanyId);
        command.Parameters.AddWithValue("$documentId", item.DocumentId);
        command.Parameters.AddWithValue("$transmissionId", (object?)item.TransmissionId ?? DBNull.Value);
        command.Parameters.AddWithValue("$senderId", (object?)item.SenderParticipantId ?? DBNull.Value);
        command.Parameters.AddWithValue("$receiverId", (object?)item.ReceiverParticipantId ?? DBNull.Value);
        command.Parameters.AddWithValue("$contentSha256", (object?)item.ContentSha256 ?? DBNull.Value);
        command.Parameters.AddWithValue("$module", item.Module.ToString());
        command.Parameters.AddWithValue("$dic", item.Dic);
        // The "O" format is read back by DateOnly.Parse in Read with the invariant culture, so
        // both sides must change together.
        command.Parameters.AddWithValue("$issueDate", item.IssueDate?.ToString("O", CultureInfo.InvariantCulture)
            ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$yearSource", item.YearSource.ToString());
        command.Parameters.AddWithValue("$invoiceNumber", (object?)item.InvoiceNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("$xmlFileName", item.XmlFileName);
        // Inserts always start in Stored. Only that state is listed by ListStoredAsync and skipped
        // by the purge.
        command.Parameters.AddWithValue("$status", AxisState.Stored.ToString());
        // Both received_at_utc and stored_at_utc take this one value, so a freshly inserted row
        // has equal instants.
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));

        object? id = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite integers come back as Int64, so any other result means the insert yielded no id.
        return id is long value ? value : throw new InvalidOperationException("queue_insert_returned_no_id");
    }

    /// <summary>Marks an item durably acknowledged and completed.</summary>
    public static async Task MarkAcknowledgedAsync(
        RpQueueUnitOfWork unitOfWork, long id, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using SqliteCommand command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        // Acknowledgement and completion get the same instant. completed_at_utc is what
        // PurgeCompletedAsync keys on, so this update is what makes an item purgeable. An id that
        // matches no row changes nothing and raises no error.
        command.CommandText = """
            UPDATE inbound_item
            SET status = $status, acknowledged_at_utc = $now, completed_at_utc = $now
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$status", AxisState.Acknowledged.ToString());
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The stored, not-yet-acknowledged items, oldest first — across every company.
    /// <see cref="ListStoredAsync(SqliteConnection, string, CancellationToken)"/> with a company filter is the
    /// one a per-company lane uses.
    /// </summary>
    public static Task<IReadOnlyList<InboundItemRow>> ListStoredAsync(
        SqliteConnection reader, CancellationToken cancellationToken) =>
        ListStoredAsync(reader, null, cancellationToken);

    /// <summary>
    /// The stored, not-yet-acknowledged items of one company (or of all when it is <see langword="null"/>),
    /// oldest first. The render needs the whole stored backlog of its OWN lane in one consistent read (design
    /// D15.1).
    /// </summary>
    public static async Task<IReadOnlyList<InboundItemRow>> ListStoredAsync(
        SqliteConnection reader, string? companyId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);

        await using SqliteCommand command = reader.CreateCommand();
        // Binding $company as NULL turns the company filter off. That is how the overload without
        // a company lists every lane. Ordering by id stands for the oldest-first order.
        command.CommandText = SelectSql
            + " WHERE status = $status AND ($company IS NULL OR company_id = $company) ORDER BY id;";
        command.Parameters.AddWithValue("$status", AxisState.Stored.ToString());
        command.Parameters.AddWithValue("$company", (object?)companyId ?? DBNull.Value);

        await using SqliteDataReader result =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        List<InboundItemRow> rows = [];
        while (await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(Read(result));
        }

        return rows;
    }

    /// <summary>
    /// Deletes terminal items whose completion is on or before <paramref name="cutoffUtc"/> (spec §7.8 process
    /// artifacts). "Stored" items have no completion instant and are never purged here.
    /// </summary>
    public static async Task<int> PurgeCompletedAsync(
        RpQueueUnitOfWork unitOfWork, DateTimeOffset cutoffUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using SqliteCommand command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        // completed_at_utc is compared as text, so this cutoff works only while SqlTime.Format
        // writes fixed-width, lexically sortable values. Stored rows have a NULL completion and
        // never match.
        command.CommandText = "DELETE FROM inbound_item WHERE completed_at_utc IS NOT NULL AND completed_at_utc <= $cutoff;";
        command.Parameters.AddWithValue("$cutoff", SqlTime.Format(cutoffUtc));
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static InboundItemRow Read(SqliteDataReader reader)
    {
        long id = reader.GetInt64(0);
        string companyId = reader.GetString(1);
        string documentId = reader.GetString(2);
        string? transmissionId = reader.IsDBNull(3) ? null : reader.GetString(3);
        string? sender = reader.IsDBNull(4) ? null : reader.GetString(4);
        string? receiver = reader.IsDBNull(5) ? null : reader.GetString(5);
        string? sha256 = reader.IsDBNull(6) ? null : reader.GetString(6);
        // Enum columns hold the member names written by ToString(). Renaming a member makes
        // existing rows fail to parse here.
        ModuleId module = Enum.Parse<ModuleId>(reader.GetString(7));
        string dic = reader.GetString(8);
        DateOnly? issueDate = reader.IsDBNull(9) ? null : DateOnly.Parse(reader.GetString(9), CultureInfo.InvariantCulture);
        YearSource yearSource = Enum.Parse<YearSource>(reader.GetString(10));
        string? invoiceNumber = reader.IsDBNull(11) ? null : reader.GetString(11);
        string xmlFileName = reader.GetString(12);
        AxisState status = Enum.Parse<AxisState>(reader.GetString(13));
        DateTimeOffset receivedAt = SqlTime.Parse(reader.GetString(14));
        DateTimeOffset? storedAt = reader.IsDBNull(15) ? null : SqlTime.Parse(reader.GetString(15));
        DateTimeOffset? ackAt = reader.IsDBNull(16) ? null : SqlTime.Parse(reader.GetString(16));
        DateTimeOffset? completedAt = reader.IsDBNull(17) ? null : SqlTime.Parse(reader.GetString(17));

        return new InboundItemRow(
            id, companyId, documentId, transmissionId, sender, receiver, sha256, module, dic, issueDate,
            yearSource, invoiceNumber, xmlFileName, status, receivedAt, storedAt, ackAt, completedAt);
    }
}
