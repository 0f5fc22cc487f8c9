/*
 * Runs the InboundEngine against an in-process RP server host, a SQLite queue under the fixture's
 * data root, and the fixture's contract tree. Each test queues one invoice for a receiver through
 * the server's control endpoint, then drives a single drain pass. It checks the pass counters, the
 * document state the server holds, the files written, unresolved quarantine rows and raised
 * alerts. StartAsync wires the engine the way the host does, with a given routing table and hold
 * flag and the server caller's key stored as the company's secret. Disk pre-write alerts are
 * tested directly on DiskPreWriteCheck.
 */
using System.Text;
using Lanmedor.Api;
using Lanmedor.Core;
using Lanmedor.Core.Disk;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Routing;
using Lanmedor.Engine.Inbound;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Repositories;
using Lanmedor.Tests.FileContract;
using Lanmedor.Tests.Monitoring;
using Lanmedor.Tests.RpServer;
using Lanmedor.Tests.Settings;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using RpServer;

namespace Lanmedor.Tests.Inbound;

/// <summary>The inbound engine on a temporary contract root and data root, against the stand-in RP server.</summary>
public sealed class InboundEngineTests : IDisposable
{
    private const string Sender = "0245:1111111111";
    private const string Receiver = "0245:2020123456";
    private static readonly CancellationToken None = CancellationToken.None;

    private readonly FileContractFixture _files = new();
    private readonly RecordingNotifier _alerts = new();

    public void Dispose()
    {
        // Pooled SQLite connections keep queue.db open, so they are released before the temporary
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        _files.Dispose();
    }

    [Fact]
    public async Task A_routed_document_is_leased_downloaded_checked_written_into_INBOUND_and_acked_and_the_ERP_ack_is_seen()
    {
        await using var server = await RpServerHost.StartAsync();
        var (engine, caller, _) = await StartAsync(server, [Target()]);
        byte[] xml = await QueueAsync(server, caller, Receiver);

        var pass = await engine.DrainOnceAsync(_files.Company, None);

        // Year 2024 comes from the invoice's default IssueDate of 2024-12-30.
        var branch = new ErpBranch(2024, ModuleId.Pu, FileContractFixture.Dic);
        Assert.Equal((InboundPassEnd.Drained, 1, 1), (pass.End, pass.Stored, pass.Acked));
        // The stored name is the sender id after its "0245:" prefix, an underscore, then the
        // invoice id "INV-7".
        string written = Path.Join(_files.Layout.BranchDirectory(MasterFolder.Inbound, branch), "1111111111_INV-7.xml");
        Assert.Equal(xml, File.ReadAllBytes(written));
        Assert.Contains("\"STORED_FOR_ERP\"", File.ReadAllText(Assert.Single(
            Directory.GetFiles(_files.Layout.BranchDirectory(MasterFolder.Status, branch)))));
        // After the file is stored, the engine acknowledges it to the server, moving the document
        // to Acked.
        Assert.Equal(InboundState.Acked, Assert.Single(server.State(caller).Inbound).State);

        // While the file is still in INBOUND, no acknowledgement is seen; moving it into ACK makes
        // the count 1.
        Assert.Equal(0, await engine.ObserveAcknowledgementsAsync(_files.Company, None));
        string acked = _files.Layout.BranchDirectory(MasterFolder.Ack, branch);
        Directory.CreateDirectory(acked);
        File.Move(written, Path.Join(acked, "1111111111_INV-7.xml"));
        Assert.Equal(1, await engine.ObserveAcknowledgementsAsync(_files.Company, None));
    }

    [Fact]
    public async Task A_routing_change_releases_the_held_document_and_the_next_pass_stores_it_and_resolves_its_quarantine()
    {
        await using var server = await RpServerHost.StartAsync();
        var (engine, caller, queue) = await StartAsync(server, [], hold: true);
        await QueueAsync(server, caller, Receiver);
        // With an empty routing table and holds on, this first pass quarantines the document and
        // holds it on the server.
        await engine.DrainOnceAsync(_files.Company, None);

        var reevaluation = await engine.ApplyRoutingChangeAsync([Target()], None);
        var pass = await engine.DrainOnceAsync(_files.Company, None);

        // Exactly one counter is nonzero, matching the one held document that the new routing
        // table can place.
        Assert.Equal(new ReevaluationResult(0, 0, 1, 0), reevaluation);
        Assert.Equal((1, 1), (pass.Stored, pass.Acked));
        Assert.Equal(InboundState.Acked, Assert.Single(server.State(caller).Inbound).State);
        Assert.Empty(await UnresolvedAsync(queue));
        // Storing the document also resolves its quarantine row and removes the company's
        // quarantine file.
        Assert.Empty(Directory.GetFiles(new QuarantineStore(_files.Layout, _files.Fs).DirectoryOf("acme")));
    }

    [Theory]
    [InlineData("none", true, "routing_no_target", "unknown_receiver")]
    [InlineData("inactive", true, "routing_inactive_target", "no_destination")]
    [InlineData("foreign", true, "routing_foreign_company", "no_destination")]
    [InlineData("twice", true, "routing_multiple_targets", "no_destination")]
    [InlineData("skld", true, "routing_target_unconfigured", null)]
    [InlineData("inactive", false, "routing_inactive_target", null)]
    public async Task An_unusable_routing_row_quarantines_and_holds_with_its_reason_or_leaves_the_lease_when_holds_are_off(
        string row, bool hold, string code, string? reason)
    {
        // Each case breaks the single row differently: missing, inactive, owned by another
        // company, duplicated, or pointing at the SKLD branch.
        RoutingTarget[] table = row switch
        {
            "none" => [],
            "inactive" => [Target() with { Active = false }],
            "foreign" => [Target() with { CompanyId = "other" }],
            "twice" => [Target(), Target()],
            _ => [Target() with { Module = ModuleId.Skld, Dic = "3030123456" }],
        };
        await using var server = await RpServerHost.StartAsync();
        var (engine, caller, queue) = await StartAsync(server, table, hold);
        await QueueAsync(server, caller, Receiver);

        var pass = await engine.DrainOnceAsync(_files.Company, None);

        var document = Assert.Single(server.State(caller).Inbound);
        // With holds off, the document is still quarantined but left leased on the server rather
        // than held.
        Assert.Equal((1, hold ? 1 : 0, 0), (pass.Quarantined, pass.Held, pass.Stored));
        Assert.Equal((hold ? InboundState.Held : InboundState.Leased, reason), (document.State, document.HoldReason));
        Assert.Equal(code, Assert.Single(await UnresolvedAsync(queue)).ReasonCode);
        // Every quarantine reason is also raised as an alert carrying the same code.
        Assert.Contains(_alerts.Raised, a => a.Code == code);
    }

    [Theory]
    [InlineData(3072L, "disk_space_low", AlertSeverity.Warning)]
    [InlineData(512L, "disk_space_critical", AlertSeverity.Error)]
    public async Task The_pre_write_check_alerts_once_when_the_disk_level_worsens(long freeMiB, string code, AlertSeverity severity)
    {
        // Shifting by 20 turns MiB into bytes, and shifting by 21 gives a total twice the free
        // space; 3072 MiB free is a warning and 512 MiB is critical.
        var check = new DiskPreWriteCheck(new Volumes { Space = new(freeMiB << 20, freeMiB << 21) }, _files.Layout.Root,
            DiskThresholds.Default, _alerts, NullLogger<DiskPreWriteCheck>.Instance);

        await check.BeforeWriteAsync("acme", None);
        // The second call at the same level raises nothing, so a single alert is expected.
        await check.BeforeWriteAsync("acme", None);

        Assert.Equal((code, severity), Assert.Single(_alerts.Raised) is var a ? (a.Code, a.Severity) : default);
    }

    /// <summary>
    /// An active row routing the receiver to the company's PU branch and its DIC, the one target
    /// that can be stored.
    /// </summary>
    private static RoutingTarget Target() => new(Receiver, "acme", ModuleId.Pu, FileContractFixture.Dic, true);

    /// <summary>The engine as the host builds it, with the caller's key as the company's key.</summary>
    private async Task<(InboundEngine Engine, ApiCaller Caller, RpQueueDatabase Queue)> StartAsync(
        RpServerHost server, IReadOnlyList<RoutingTarget> routing, bool hold = false)
    {
        var caller = server.Caller();
        // The queue database lives under the fixture's data root, so it is deleted with the rest
        // of the temporary tree.
        var queue = await RpQueueDatabase.OpenAsync(Path.Join(_files.Layout.DataRoot, "queue", "queue.db"), None);
        var preWrite = new DiskPreWriteCheck(new Volumes(), _files.Layout.Root, DiskThresholds.Default, _alerts,
            NullLogger<DiskPreWriteCheck>.Instance);
        // The caller's key is stored under the company id, so the engine authenticates to the
        // server as that caller.
        var secrets = new SettingsFixture.MemorySecrets { Keys = { [_files.Company.CompanyId] = caller.Key } };
        var engine = new InboundEngine(new InboundEngineOptions { HoldEnabled = hold }, server.Client, queue, _files.Layout,
            _files.Fs, secrets, _alerts, preWrite, _files.Time, NoCrashPoints.Instance,
            NullLogger<InboundEngine>.Instance, routing, new MemoryInboundLaneBacking());
        return (engine, caller, queue);
    }

    private static async Task<byte[]> QueueAsync(RpServerHost server, ApiCaller caller, string receiver)
    {
        // INV-7 keeps the invoice helper's default issue date, which sets the year the stored file
        // lands in.
        byte[] xml = Encoding.UTF8.GetBytes(FileContractFixture.Invoice("INV-7"));
        (await server.Control(caller, HttpMethod.Post, $"inbound?sender={Sender}&receiver={receiver}", new ByteArrayContent(xml)))
            .EnsureSuccessStatusCode();
        return xml;
    }

    private static async Task<IReadOnlyList<Lanmedor.Queue.Model.QuarantineItemRow>> UnresolvedAsync(RpQueueDatabase queue)
    {
        await using var reader = await queue.OpenReaderAsync(None);
        // Only quarantine rows not yet resolved are listed, which is what the routing tests assert
        // on.
        return await QuarantineItemRepository.ListUnresolvedAsync(reader, None);
    }
}
