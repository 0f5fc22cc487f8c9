/*
 * Tests the SQLite queue database. They cover opening, forward migration with backup, refusal of a
 * newer schema, restore from backup, and writer serialization. They also cover the repositories
 * for outbound items, axis state, warnings, the status outbox, lane pauses, and inbound and
 * quarantined items. Each test instance has its own temporary root. Writes go through a unit of
 * work from BeginAsync and must be committed to persist, while reads go through OpenReaderAsync.
 * Raw, Exec and UserVersion use unpooled connections that bypass RpQueueDatabase, so tests can
 * forge old or newer files and read user_version. Dispose clears the connection pools before
 * deleting the root, so no pooled handle keeps the file open.
 */
using Microsoft.Data.Sqlite;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Lanes;
using Lanmedor.Core.Mapping;
using Lanmedor.Queue;
using Lanmedor.Queue.Migrations;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Tests.Queue;

public sealed class QueueTests : IDisposable
{
    /// <summary>
    /// Fixed instant, so stored timestamps can be compared exactly after a round trip.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A new GUID per instance keeps concurrent or repeated tests from sharing a database file.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "queue-tests-" + Guid.NewGuid().ToString("N"));
    private readonly CancellationToken _ct = CancellationToken.None;

    /// <summary>
    /// The queue folder does not exist beforehand. Tests that open the database through OpenAsync
    /// rely on it being created there.
    /// </summary>
    private string DbPath => Path.Combine(_root, "queue", "queue.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_new_database_is_created_migrated_and_serves_writes_and_reads()
    {
        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);

        // A fresh file opens as Ready, with user_version already at the target schema version.
        Assert.Equal(QueueOpenOutcome.Ready, db.Outcome);
        Assert.Equal(QueueSchema.TargetVersion, UserVersion());
        await using (var uow = await db.BeginAsync(_ct))
        {
            await OutboundItemRepository.InsertAsync(uow, Item("c1", "k1"), T0, _ct);
            await uow.CommitAsync(_ct);
        }

        // Reopening an existing file must keep the committed row. A newly inserted item is
        // Claimed, stamped with its insert time and has no server id yet.
        var again = await RpQueueDatabase.OpenAsync(DbPath, _ct);
        await using var reader = await again.OpenReaderAsync(_ct);
        var row = await OutboundItemRepository.FindByClaimIdAsync(reader, "c1", _ct);
        Assert.Equal((OutboundItemStatus.Claimed, T0, (string?)null), (row!.Status, row.CreatedAtUtc, row.DocumentId));
    }

    [Fact]
    public async Task An_older_database_migrates_forward_and_keeps_its_rows()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        // Builds a version 1 file by hand from the first migration step, holding one Archived row
        // with a completion time.
        Exec(QueueSchema.Steps[0].Sql + """
            PRAGMA user_version = 1;
            INSERT INTO outbound_item (claim_id, company_id, module_id, dic, erp_document_id, invoice_number,
                idempotency_key, xml_file_name, document_id, status, created_at_utc, updated_at_utc, completed_at_utc)
            VALUES ('c1', 'A', 'Pu', 'SK1', 'e', 'n', 'k', 'x.xml', 'doc', 'Archived',
                '2025-01-01T00:00:00.0000000Z', '2025-01-01T00:00:00.0000000Z', '2025-01-02T00:00:00.0000000Z');
            """);

        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);

        Assert.Equal(QueueSchema.TargetVersion, UserVersion());
        // Migrating from version 1 leaves a backup named after the old version.
        Assert.True(File.Exists(DbPath + ".bak-v1"));
        await using var reader = await db.OpenReaderAsync(_ct);
        var row = await OutboundItemRepository.FindByClaimIdAsync(reader, "c1", _ct);
        // Migration moves the old completion time into AcceptedAtUtc and clears CompletedAtUtc.
        // For example, 2025-01-02 becomes the accepted instant.
        Assert.Equal(new DateTimeOffset(2025, 1, 2, 0, 0, 0, TimeSpan.Zero), row!.AcceptedAtUtc);
        Assert.Null(row.CompletedAtUtc);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_newer_database_is_refused_unless_its_backup_can_be_restored(bool backup)
    {
        await RpQueueDatabase.OpenAsync(DbPath, _ct);
        // Releases pooled handles so the file can be copied and rewritten directly.
        SqliteConnection.ClearAllPools();
        if (backup)
        {
            // The backup is named for the target version, which is the name OpenAsync looks for
            // when it finds a newer file.
            File.Copy(DbPath, DbPath + ".bak-v" + QueueSchema.TargetVersion);
        }

        // Stamps the file one version ahead of what this code knows.
        Exec($"PRAGMA user_version = {QueueSchema.TargetVersion + 1};");

        if (!backup)
        {
            var refused = await Assert.ThrowsAsync<QueueSchemaNewerException>(() => RpQueueDatabase.OpenAsync(DbPath, _ct));
            // Without a backup, opening throws and reports the version it found.
            Assert.Equal(QueueSchema.TargetVersion + 1, refused.FoundVersion);
            return;
        }

        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);
        // With a backup, the file is replaced by it and the schema is back at the target version.
        Assert.Equal(QueueOpenOutcome.RestoredFromBackup, db.Outcome);
        Assert.Equal(QueueSchema.TargetVersion, UserVersion());
    }

    [Fact]
    public async Task Writers_wait_for_each_other_readers_run_beside_and_an_uncommitted_write_rolls_back()
    {
        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);

        var first = await db.BeginAsync(_ct);
        // The first unit of work writes but does not commit, and keeps holding the writer.
        await CompanyCursorRepository.SetAsync(first, "A", "changes", "lost", T0, _ct);
        var second = db.BeginAsync(_ct);
        await Task.Delay(100);
        // After 100 ms the second BeginAsync has still not completed, because writers run one at a
        // time.
        Assert.False(second.IsCompleted);
        // A reader runs beside the open writer and does not see its uncommitted cursor.
        Assert.Null(await ReadCursorAsync(db, "A", "changes"));

        // Disposing without a commit rolls back "lost" and frees the writer for the waiting unit
        // of work.
        await first.DisposeAsync();
        await using (var uow = await second.WaitAsync(TimeSpan.FromSeconds(10)))
        {
            Assert.Null(await CompanyCursorRepository.GetAsync(uow.Connection, "A", "changes", _ct));
            await CompanyCursorRepository.SetAsync(uow, "A", "changes", "c1", T0, _ct);
            // A second write to the same company and lane replaces the first, so "c2" wins. A
            // different lane or company is stored separately.
            await CompanyCursorRepository.SetAsync(uow, "A", "changes", "c2", T0, _ct);
            await CompanyCursorRepository.SetAsync(uow, "A", "notices", "n1", T0, _ct);
            await uow.CommitAsync(_ct);
        }

        Assert.Equal(("c2", "n1", (string?)null),
            (await ReadCursorAsync(db, "A", "changes"), await ReadCursorAsync(db, "A", "notices"), await ReadCursorAsync(db, "B", "changes")));
    }

    [Fact]
    public async Task An_outbound_item_is_claimed_advanced_ended_once_and_purged_with_its_axes()
    {
        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);
        long id;
        await using (var uow = await db.BeginAsync(_ct))
        {
            id = await OutboundItemRepository.InsertAsync(uow, Item("c1", "k1"), T0, _ct);
            // The same idempotency key under a new claim id is rejected by the database itself.
            await Assert.ThrowsAsync<SqliteException>(() => OutboundItemRepository.InsertAsync(uow, Item("c2", "k1"), T0, _ct));
            await OutboundItemRepository.SetSubmittingAsync(uow, id, T0, _ct);
            await OutboundItemRepository.SetDocumentIdAsync(uow, id, "doc-1", T0.AddMinutes(1), _ct);
            await uow.CommitAsync(_ct);
        }

        // Each real change of an axis takes the tracker's next sequence; the stored one must agree.
        AxisProgress? progress = null;
        // For each state, the tracker's sequence must match the one the repository stores: Sent
        // gives 1, Delivered gives 2.
        foreach (var state in new[] { AxisState.Sent, AxisState.Delivered })
        {
            progress = AxisTracker.Advance(progress, new AxisObservation(Axis.Delivery, state));
            await using var uow = await db.BeginAsync(_ct);
            Assert.Equal(progress!.Sequence,
                await AxisStateRepository.AdvanceAsync(uow, id, Axis.Delivery, state, progress.ConfirmedByRecipient, T0, _ct));
            await uow.CommitAsync(_ct);
        }

        await using (var reader = await db.OpenReaderAsync(_ct))
        {
            var axis = await AxisStateRepository.GetAsync(reader, id, Axis.Delivery, _ct);
            Assert.Equal((AxisState.Delivered, 2), (axis!.State, axis.Sequence));
            // An axis never advanced has no row.
            Assert.Null(await AxisStateRepository.GetAsync(reader, id, Axis.Tdd, _ct));
            var row = Assert.Single(await OutboundItemRepository.ListTrackedAsync(reader, _ct));
            // Setting the document id moved the item to Accepted and stamped AcceptedAtUtc with
            // that call's instant.
            Assert.Equal((OutboundItemStatus.Accepted, "doc-1", T0.AddMinutes(1)), (row.Status, row.DocumentId, row.AcceptedAtUtc));
        }

        var end = T0.AddHours(1);
        await using (var uow = await db.BeginAsync(_ct))
        {
            // Tracking cannot end before the item is archived. Once archived it ends once, and a
            // later end with a different reason returns false.
            Assert.False(await OutboundItemRepository.EndTrackingAsync(uow, id, OutboundTrackingEnd.Terminal, end, _ct));
            await OutboundItemRepository.MarkArchivedAsync(uow, id, end, _ct);
            Assert.True(await OutboundItemRepository.EndTrackingAsync(uow, id, OutboundTrackingEnd.Terminal, end, _ct));
            Assert.False(await OutboundItemRepository.EndTrackingAsync(uow, id, OutboundTrackingEnd.Expired, end, _ct));
            // Purging is tested at the completion instant. A cutoff one tick earlier removes
            // nothing, while a cutoff at the instant removes the item.
            Assert.Equal(0, await OutboundItemRepository.PurgeCompletedAsync(uow, end.AddTicks(-1), _ct));
            Assert.Equal(1, await OutboundItemRepository.PurgeCompletedAsync(uow, end, _ct));
            await uow.CommitAsync(_ct);
        }

        await using (var reader = await db.OpenReaderAsync(_ct))
        {
            // Purging the item also removed its axis rows.
            Assert.Null(await AxisStateRepository.GetAsync(reader, id, Axis.Delivery, _ct));
        }
    }

    [Fact]
    public async Task A_warning_bumps_its_sequence_and_keeps_the_last_warning_when_none_is_given()
    {
        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);
        await using (var uow = await db.BeginAsync(_ct))
        {
            // Each company and code has its own counter. A rises 1 then 2, and B starts again at
            // 1.
            Assert.Equal(1, await WarningStateRepository.RecordAsync(uow, "A", "key_expiring", T0, warnedAtUtc: T0, _ct));
            // No warning instant is given here, so the stored one stays T0.
            Assert.Equal(2, await WarningStateRepository.RecordAsync(uow, "A", "key_expiring", T0.AddDays(1), warnedAtUtc: null, _ct));
            Assert.Equal(1, await WarningStateRepository.RecordAsync(uow, "B", "key_expiring", T0, warnedAtUtc: null, _ct));
            await uow.CommitAsync(_ct);
        }

        await using var reader = await db.OpenReaderAsync(_ct);
        var state = await WarningStateRepository.GetAsync(reader, "A", "key_expiring", _ct);
        // The row holds sequence 2, the later instant and the earlier warning instant.
        Assert.Equal(new WarningStateRow("A", "key_expiring", 2, T0.AddDays(1), T0), state);
        Assert.Null(await WarningStateRepository.GetAsync(reader, "A", "clock_skew", _ct));
    }

    [Fact]
    public async Task The_status_outbox_queues_an_event_once_and_drains_it()
    {
        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);
        var draft = new StatusOutboxDraft("ev-1", "A", ModuleId.Pu, "SK1", StatusEventKind.State, Direction.Outbound,
            CompanyMode.Live, "e1", "n1", null, "doc", null, Axis.Delivery, AxisState.Delivered, true, null, null, null,
            T0, T0.AddMinutes(1), 3);
        await using (var uow = await db.BeginAsync(_ct))
        {
            Assert.True(await StatusOutboxRepository.TryEnqueueAsync(uow, draft, T0, _ct));
            // The same event id is not queued twice, even with a different sequence.
            Assert.False(await StatusOutboxRepository.TryEnqueueAsync(uow, draft with { Sequence = 4 }, T0, _ct));
            await uow.CommitAsync(_ct);
        }

        StatusOutboxRow pending;
        await using (var reader = await db.OpenReaderAsync(_ct))
        {
            pending = Assert.Single(await StatusOutboxRepository.ListPendingAsync(reader, 10, _ct));
            // The pending row still carries the first draft, with sequence 3.
            Assert.Equal(draft, pending.Draft);
        }

        await using (var uow = await db.BeginAsync(_ct))
        {
            await StatusOutboxRepository.MarkWrittenAsync(uow, pending.Id, T0, _ct);
            await uow.CommitAsync(_ct);
        }

        await using (var reader = await db.OpenReaderAsync(_ct))
        {
            // Once marked written, the event no longer appears as pending.
            Assert.Empty(await StatusOutboxRepository.ListPendingAsync(reader, 10, _ct));
        }

        await using (var uow = await db.BeginAsync(_ct))
        {
            // Purging written events with cutoff T0 removes the one written at T0.
            Assert.Equal(1, await StatusOutboxRepository.PurgeWrittenAsync(uow, T0, _ct));
        }
    }

    [Fact]
    public async Task Every_lane_pause_survives_a_restart_with_its_code_instant_and_route()
    {
        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);
        // Company A carries five pauses of different kinds, each with its own code, instant and,
        // for lane pauses, route.
        var state = new CompanyLaneState("A")
            .TripBreaker("sender_unverified", T0)
            .PauseForModeMismatch(T0.AddMinutes(1))
            .PauseForConfiguration("not_configured", T0.AddMinutes(2))
            .PauseLaneForConfiguration(LaneKind.Outbound, "route_missing", "changes", T0.AddMinutes(3))
            .PauseLaneForConfiguration(LaneKind.Inbound, "route_missing", "inbound", T0.AddMinutes(4));
        await using (var uow = await db.BeginAsync(_ct))
        {
            await CompanyLaneStateRepository.UpsertAsync(uow, state, _ct);
            // B is stored with only a reset breaker and no pauses.
            await CompanyLaneStateRepository.UpsertAsync(uow, new CompanyLaneState("B").ResetBreaker(), _ct);
            await uow.CommitAsync(_ct);
        }

        await using var reader = await db.OpenReaderAsync(_ct);
        // Only A comes back, so B is not among the loaded states.
        var restored = Assert.Single(await CompanyLaneStateRepository.LoadAllAsync(reader, _ct));
        // Pauses are compared after ordering by reason, because the loaded order need not match.
        Assert.Equal(state.Pauses.Values.OrderBy(p => p.Reason), restored.Pauses.Values.OrderBy(p => p.Reason));
    }

    [Fact]
    public async Task An_inbound_item_is_stored_until_acknowledged_and_a_quarantine_is_recorded_once()
    {
        var db = await RpQueueDatabase.OpenAsync(DbPath, _ct);
        var item = new NewInboundItem("A", "doc-1", null, null, null, null, ModuleId.Ju, "SK1", null,
            YearSource.ReceptionDate, null, "in.xml");
        var quarantined = new NewQuarantineItem("A", "doc-2", null, null, null, null, "no_target");
        long id;
        await using (var uow = await db.BeginAsync(_ct))
        {
            id = await InboundItemRepository.InsertStoredAsync(uow, item, T0, _ct);
            var q = await QuarantineItemRepository.InsertAsync(uow, quarantined, T0, _ct);
            // A second quarantine of the same document returns the same id, and its new reason
            // replaces the old one.
            Assert.Equal(q, await QuarantineItemRepository.InsertAsync(uow, quarantined with { ReasonCode = "foreign" }, T0, _ct));
            await uow.CommitAsync(_ct);
        }

        await using (var reader = await db.OpenReaderAsync(_ct))
        {
            Assert.Equal(id, Assert.Single(await InboundItemRepository.ListStoredAsync(reader, "A", _ct)).Id);
            Assert.Empty(await InboundItemRepository.ListStoredAsync(reader, "B", _ct));
            // The stored item's file name counts as in use for its company, module and branch.
            Assert.True(await InboundItemRepository.XmlFileNameInUseAsync(reader, "A", ModuleId.Ju, "SK1", "in.xml", _ct));
            Assert.Equal("foreign", Assert.Single(await QuarantineItemRepository.ListUnresolvedAsync(reader, _ct)).ReasonCode);
        }

        await using (var uow = await db.BeginAsync(_ct))
        {
            await InboundItemRepository.MarkAcknowledgedAsync(uow, id, T0, _ct);
            await uow.CommitAsync(_ct);
        }

        await using (var reader = await db.OpenReaderAsync(_ct))
        {
            // Once acknowledged, the item leaves the stored list across all companies and keeps
            // the Acknowledged status.
            Assert.Empty(await InboundItemRepository.ListStoredAsync(reader, _ct));
            Assert.Equal(AxisState.Acknowledged, (await InboundItemRepository.FindAsync(reader, "A", "doc-1", _ct))!.Status);
        }
    }

    /// <summary>
    /// Only the claim id and idempotency key vary between items.
    /// </summary>
    private static NewOutboundItem Item(string claimId, string key) =>
        new(claimId, "A", ModuleId.Pu, "SK1", "erp-1", "2025-001", key, "doc.xml");

    private async Task<string?> ReadCursorAsync(RpQueueDatabase db, string companyId, string lane)
    {
        await using var reader = await db.OpenReaderAsync(_ct);
        return await CompanyCursorRepository.GetAsync(reader, companyId, lane, _ct);
    }

    private SqliteConnection Raw()
    {
        // Pooling is off, so disposing the connection closes the file at once.
        var connection = new SqliteConnection($"Data Source={DbPath};Pooling=False");
        connection.Open();
        return connection;
    }

    private void Exec(string sql)
    {
        using var connection = Raw();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private long UserVersion()
    {
        using var connection = Raw();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return (long)command.ExecuteScalar()!;
    }
}
