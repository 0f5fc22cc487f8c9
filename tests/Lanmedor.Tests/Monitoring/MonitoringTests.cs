/*
 * These tests drive the engine's monitors against an RP server host started by the test and a
 * MonitoringFixture that uses fake time. They cover how health.json is built and validated, and
 * the disk, clock skew, key expiry, notice and outage alerts together with their repeat intervals.
 * They also cover the SSE supervisor, the self-check runner, the worker watchdog and the
 * persistence of lane pauses. The remaining tests check small policy functions directly. A fresh
 * fixture is created in InitializeAsync and disposed after each test. Tests move _f.Time forward
 * by hand to cross the thresholds under test.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Lanmedor.Api;
using Lanmedor.Api.Limits;
using Lanmedor.Api.Wire;
using Lanmedor.Contracts;
using Lanmedor.Core;
using ModuleId = Lanmedor.Core.Domain.ModuleId;
using Lanmedor.Core.Errors;
using Lanmedor.Engine.Monitoring.Clock;
using Lanmedor.Engine.Monitoring.Health;
using Lanmedor.Engine.Monitoring.Keys;
using Lanmedor.Engine.Monitoring.Lanes;
using Lanmedor.Engine.Monitoring.Notices;
using Lanmedor.Engine.Monitoring.Outage;
using Lanmedor.Engine.Monitoring.SelfCheck;
using Lanmedor.Engine.Monitoring.Sse;
using Lanmedor.Engine.Monitoring.Watchdog;
using Lanmedor.FileContract;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using Lanmedor.Settings;
using Lanmedor.Tests.RpServer;
using Lanmedor.Tests.Settings;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using static Lanmedor.Tests.Monitoring.MonitoringFixture;

namespace Lanmedor.Tests.Monitoring;

/// <summary>The monitors ticked as the engine ticks them, against the stand-in RP server and a temporary root.</summary>
public sealed class MonitoringTests : IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly TimeSpan Hour = TimeSpan.FromHours(1);
    private MonitoringFixture _f = null!;

    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own temporary roots
    /// and queue database.
    /// </summary>
    public async Task InitializeAsync() => _f = await CreateAsync();

    public async Task DisposeAsync() => await _f.DisposeAsync();

    [Fact]
    public async Task Health_json_is_built_from_the_queue_lanes_keys_stream_and_disks_and_validates()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        // One committed outbound item, stamped with the current fake time, makes the queue size 1.
        await using (var uow = await _f.Queue.BeginAsync(None))
        {
            await OutboundItemRepository.InsertAsync(uow,
                new NewOutboundItem("c1", CompanyId, ModuleId.Pu, "2020123456", "erp-1", "INV-1", "k1", "doc.xml"), _f.Time.GetUtcNow(), None);
            await uow.CommitAsync(None);
        }

        var lanes = new CompanyLaneStore(_f.Queue, NullLogger<CompanyLaneStore>.Instance);
        // The store is loaded from the queue and then paused for a mode mismatch, which health
        // reports as pauseReason mode_mismatch.
        await lanes.LoadAsync(None);
        lanes.Update(CompanyId, s => s.PauseForModeMismatch(_f.Time.GetUtcNow()));
        var keys = new KeyExpiryMonitor(_f.Alerts(Hour), _f.Queue, _f.Time);
        // Evaluating an expiry 90 days out gives health a non-null keyExpiresAt without raising
        // any alert.
        await keys.EvaluateAsync(CompanyId, new KeyExpirySources(_f.Time.GetUtcNow().AddDays(90), null, null), None);
        await using var sse = new SseSupervisor(server.Client, 10, (_, _, _) => ValueTask.CompletedTask, NullLogger<SseSupervisor>.Instance);
        sse.UpdateAvailability(CompanyId, "changes", true, caller);
        // The stream must be connected before health is written, or streamConnected would be
        // false.
        await WaitUntil(() => sse.IsConnected(CompanyId, "changes"));
        // Five minutes after the item was inserted, its age reads 300 seconds in health.
        _f.Time.Advance(TimeSpan.FromMinutes(5));

        var aggregator = new HealthAggregator(new HealthWriter(_f.Layout, _f.Fs), _f.Disks, _f.Layout.Root, _f.Layout.DataRoot,
            lanes, sse, keys, _f.Queue, _f.Time);
        await aggregator.WriteNowAsync(new HealthInputs(ServiceState.Running, "1.2.3", null, null, null, null), [_f.Company], None);

        byte[] written = File.ReadAllBytes(_f.Layout.HealthFile);
        Assert.True(ContractValidator.Validate(ContractSchema.HealthV1, written).IsValid);
        var health = JsonNode.Parse(written)!;
        var company = health["companies"]![0]!;
        // The default volumes report 500 GB free of 1000 GB, which gives an "ok" disk level.
        Assert.Equal((1, 300, "ok"), ((int)health["queueSize"]!, (int)health["oldestItemAgeSeconds"]!, (string?)health["volumes"]!["root"]!["diskLevel"]));
        Assert.Equal((true, "mode_mismatch", true, true),
            ((bool)company["lanePaused"]!, (string?)company["pauseReason"], (bool)company["streamConnected"]!, company["keyExpiresAt"] is not null));
        Assert.Null(health["lastErrorCode"]);
    }

    [Fact]
    public async Task Low_disk_notifies_each_check_and_writes_its_status_warning_again_only_after_the_repeat_interval()
    {
        var alerts = _f.Alerts(Hour);
        async Task<int> CheckAsync(TimeSpan after)
        {
            _f.Time.Advance(after);
            // Each check takes the worse level of the two roots. It notifies through the
            // dispatcher and returns how many STATUS files exist so far.
            await alerts.RaiseDiskAsync(_f.Disks.CheckBoth(_f.Layout.Root, _f.Layout.DataRoot).WorstLevel, [_f.Company], None);
            return _f.StatusFiles().Length;
        }

        int whileOk = await CheckAsync(TimeSpan.Zero);
        // 80 GB free of 1000 GB is 8 %, which is a warning level.
        _f.Volumes.Space = new(80 * GB, 1000 * GB); // 8 % free: warning
        int first = await CheckAsync(TimeSpan.Zero);
        int within = await CheckAsync(TimeSpan.FromMinutes(15));
        int after = await CheckAsync(TimeSpan.FromMinutes(45));

        // While the level is ok, no file is written. The first warning writes one file. Fifteen
        // minutes later there is still one, and at sixty minutes in total, one full repeat
        // interval, there are two. The notifier receives all three warnings regardless of the
        // interval.
        Assert.Equal((0, 1, 1, 2), (whileOk, first, within, after));
        Assert.Equal(["disk_space_low", "disk_space_low", "disk_space_low"], _f.Raised());
        Assert.Equal(AlertSeverity.Warning, _f.Notifier.Raised[0].Severity);
        var warning = JsonNode.Parse(File.ReadAllBytes(_f.StatusFiles().Max()!))!;
        Assert.Equal(("disk_space_low", CompanyId), ((string?)warning["reasonCode"], (string?)warning["companyId"]));
    }

    [Fact]
    public async Task Clock_skew_past_the_threshold_warns_and_warns_again_only_after_the_repeat_interval()
    {
        await using var server = await RpServerHost.StartAsync();
        // The client's own clock starts one minute behind real time. The skew it sees against the
        // server is what ClockMonitor compares with its two-minute threshold.
        var localClock = new FakeTimeProvider(DateTimeOffset.UtcNow.AddMinutes(-1));
        using var client = new RpApiClient(new RpApiOptions { BaseUrl = server.BaseAddress }, ApiRateState.CreateDefault(localClock), localClock);
        var clock = new ClockMonitor(client, _f.Alerts(Hour), _f.Queue, _f.Time, TimeSpan.FromMinutes(2), Hour);

        // With no server response seen yet, there is no skew reading to warn on.
        bool beforeReading = await clock.TickAsync(None);
        await client.GetHealthAsync(None);
        // A one-minute skew is within the two-minute threshold.
        bool withinThreshold = await clock.TickAsync(None);
        // Moving from one minute behind by eleven minutes leaves the client ten minutes fast.
        localClock.Advance(TimeSpan.FromMinutes(11)); // now ten minutes fast
        await client.GetHealthAsync(None);
        bool first = await clock.TickAsync(None);
        // The repeat interval is one hour on _f.Time: fifteen minutes later there is no new
        // warning, and sixty minutes in total brings the second.
        _f.Time.Advance(TimeSpan.FromMinutes(15));
        bool within = await clock.TickAsync(None);
        _f.Time.Advance(TimeSpan.FromMinutes(45));
        bool after = await clock.TickAsync(None);

        Assert.Equal((false, false, true, false, true), (beforeReading, withinThreshold, first, within, after));
        Assert.Equal(["clock_skew", "clock_skew"], _f.Raised());
    }

    [Fact]
    public async Task An_expiring_key_from_the_account_identity_warns_once_a_day()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        var expiry = _f.Time.GetUtcNow().AddDays(3);
        (await server.Control(caller, HttpMethod.Put, "key",
            JsonContent.Create(new { identity = new { credential = new { expiresAt = expiry } } }))).EnsureSuccessStatusCode();
        var alerts = _f.Alerts(Hour);
        var keys = new KeyExpiryMonitor(alerts, _f.Queue, _f.Time);
        var account = new AccountMonitor(server.Client, new CompanyLaneStore(), keys, alerts, _f.Queue, _f.Time);

        // The user-entered expiry is 60 days later than the identity's, yet the identity's value
        // is the one kept, as the final assert shows.
        await account.PollAsync(caller, userEnteredExpiresAt: expiry.AddDays(60), None);
        // Twenty-three hours gives no repeat, and one hour more, a full day in total, warns a
        // second time. The three-day expiry is reported as Critical.
        _f.Time.Advance(TimeSpan.FromHours(23));
        await account.PollAsync(caller, null, None);
        int withinDay = _f.Raised().Count;
        _f.Time.Advance(Hour);
        await account.PollAsync(caller, null, None);

        Assert.Equal(1, withinDay);
        Assert.Equal(["key_expiring", "key_expiring"], _f.Raised());
        Assert.Equal((CompanyId, AlertSeverity.Critical), (_f.Notifier.Raised[0].CompanyId, _f.Notifier.Raised[0].Severity));
        Assert.Equal(expiry, keys.LastKnownExpiry(CompanyId));
    }

    [Fact]
    public async Task Account_notices_are_forwarded_once_and_a_credential_notice_feeds_the_key_expiry()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        var expiry = _f.Time.GetUtcNow().AddDays(5);
        (await server.Control(caller, HttpMethod.Put, "key", JsonContent.Create(new { identity = new { tenant = new { name = "Acme" } } })))
            .EnsureSuccessStatusCode();
        // There are three notices: a lowercase dotted code, a name that is not a code, and a
        // credential notice carrying an expiry five days out.
        foreach (var notice in new object[]
        {
            new { name = "maintenance.planned" }, new { name = "Not A Code" },
            new { name = "account.credential.expiring", notice = new { expiresAt = expiry } },
        })
        {
            (await server.Control(caller, HttpMethod.Post, "notices", JsonContent.Create(notice))).EnsureSuccessStatusCode();
        }

        var alerts = _f.Alerts(Hour);
        var keys = new KeyExpiryMonitor(alerts, _f.Queue, _f.Time);
        var account = new AccountMonitor(server.Client, new CompanyLaneStore(), keys, alerts, _f.Queue, _f.Time);
        // The first poll forwards all three notices in order, and the credential notice sets the
        // key expiry.
        await account.PollAsync(caller, null, None);
        var fromNotice = keys.LastKnownExpiry(CompanyId);
        _f.Time.Advance(Hour);
        // A second poll an hour later adds nothing, because each notice is forwarded only once and
        // the key warning does not repeat within a day.
        await account.PollAsync(caller, null, None);

        Assert.Equal(["maintenance.planned", AccountMonitor.GenericNoticeCode, "key_expiring"], _f.Raised());
        Assert.Equal(expiry, fromNotice);
    }

    [Fact]
    public async Task An_outage_alerts_once_after_the_window_and_again_only_after_a_success_rearms_it()
    {
        var outage = new OutageMonitor(_f.Alerts(Hour), _f.Time, TimeSpan.FromMinutes(60));
        async Task<bool> TickAfter(int minutes)
        {
            _f.Time.Advance(TimeSpan.FromMinutes(minutes));
            return await outage.TickAsync(None);
        }

        // With a sixty-minute window, the tick at 59 minutes is quiet, the tick at 60 alerts, and
        // the tick at 120 stays quiet because the monitor has already alerted.
        var ticks = (await TickAfter(59), await TickAfter(1), await TickAfter(60));
        // A success re-arms the monitor, so the same 59-then-1 minute pattern alerts again.
        outage.RecordSuccess();
        var rearmed = (await TickAfter(59), await TickAfter(1));

        Assert.Equal((false, true, false), ticks);
        Assert.Equal((false, true), rearmed);
        Assert.Equal(["server_unreachable", "server_unreachable"], _f.Raised());
    }

    [Fact]
    public async Task Sse_listeners_deliver_sync_events_retire_on_demand_and_admit_at_most_the_company_cap()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        // Continuations run asynchronously, so setting the result from the listener's callback
        // does not run the test's code on the listener thread.
        var synced = new TaskCompletionSource<(string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // maxCompanies is 1, so the second company made available below is not admitted.
        await using var sse = new SseSupervisor(server.Client, maxCompanies: 1,
            (company, lane, _) => { synced.TrySetResult((company, lane)); return ValueTask.CompletedTask; },
            NullLogger<SseSupervisor>.Instance);

        sse.UpdateAvailability(CompanyId, "changes", true, caller);
        sse.UpdateAvailability("company-2", "changes", true, server.Caller() with { CompanyId = "company-2" });
        await WaitUntil(() => sse.IsConnected(CompanyId, "changes"));
        // Submitting an invoice makes the server emit a change event, which reaches the sync
        // callback with the company and lane.
        await server.Client.SubmitInvoiceAsync(caller, new MemoryStream("<Invoice/>"u8.ToArray()), "idem-1", None);

        Assert.Equal((CompanyId, "changes"), await synced.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal([(CompanyId, "changes")], sse.ActiveListeners);
        // Marking the lane unavailable stops the listener at once, with no need to wait.
        sse.UpdateAvailability(CompanyId, "changes", false, caller);
        Assert.Equal((false, 0), (sse.IsConnected(CompanyId, "changes"), sse.ActiveListeners.Count));
    }

    [Fact]
    public async Task Self_check_passes_on_a_writable_root_and_the_server_and_names_each_failure()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        // The in-memory secrets hold the server caller's valid key for the fixture company.
        var secrets = new SettingsFixture.MemorySecrets { Keys = { [CompanyId] = caller.Key } };
        var acl = new FixedAcl();
        // Each runner shares the fixture's file system, layout, disks, secrets and ACL reader and
        // differs only in its API client.
        SelfCheckRunner Runner(RpApiClient client) => new(_f.Fs, _f.Layout, new TreeGuard(_f.Layout, _f.Fs), _f.Disks, client, secrets,
            [_f.Company], _f.Time, TimeSpan.FromMinutes(2), rootDrives: new SettingsValidatorTests.Drives(), folderAcl: acl);

        var passed = await Runner(server.Client).RunAsync(None);
        var runner = Runner(server.Client);
        (await server.Control(caller, HttpMethod.Put, "key", JsonContent.Create(new { mode = "sandbox" }))).EnsureSuccessStatusCode();
        // 10 GB free of 1000 GB is 1 %, a critical level.
        _f.Volumes.Space = new(10 * GB, 1000 * GB);
        // An ACE that allows write to Everyone is reported only as a warning and does not appear
        // among the failed checks.
        acl.Dacl = [new FolderAce(OutboundWriteCheck.Everyone, true, 0x2, true, true)];
        var failed = await runner.RunAsync(None);
        // Nothing listens on loopback port 1, so the server check fails as unreachable.
        using var nowhere = new RpApiClient(new RpApiOptions { BaseUrl = new Uri("https://127.0.0.1:1/") },
            ApiRateState.CreateDefault(TimeProvider.System), TimeProvider.System);
        var unreachable = await Runner(nowhere).RunAsync(None);

        Assert.Equal((true, 0), (passed.Passed, passed.FailedChecks.Count));
        Assert.Equal([SelfCheckFailure.FreeSpaceCritical, SelfCheckFailure.KeyInvalid], failed.FailedChecks);
        Assert.Equal(["outbound_write_too_broad"], runner.Warnings);
        Assert.Contains(SelfCheckFailure.ServerUnreachable, unreachable.FailedChecks);
        // After three runs, the work directory is still empty.
        Assert.Empty(Directory.GetFiles(_f.Layout.WorkDirectory));
    }

    [Fact]
    public async Task Watchdog_restarts_a_stalled_worker_and_asks_for_exit_when_its_restarts_are_spent()
    {
        var watchdog = new WorkerWatchdog(_f.Time, TimeSpan.FromMinutes(5), 2, TimeSpan.FromMinutes(1), NullLogger<WorkerWatchdog>.Instance);
        int restarts = 0;
        // "outbound" never sends a heartbeat. "inbound" sends one every minute, and its restart
        // callback throws, so any restart of it would fail the test.
        watchdog.Register("outbound", _ => { restarts++; return Task.CompletedTask; });
        watchdog.Register("inbound", _ => throw new InvalidOperationException("a live worker is never restarted"));
        async Task<WatchdogTickResult> TickEachMinute(int minutes)
        {
            WatchdogTickResult result = null!;
            for (int i = 0; i < minutes; i++)
            {
                _f.Time.Advance(TimeSpan.FromMinutes(1));
                watchdog.Heartbeat("inbound");
                result = await watchdog.TickAsync(None);
                // Within each six-minute run, only the final tick may restart a worker.
                Assert.True(i == minutes - 1 || result.RestartedWorkers.Count == 0);
            }

            return result;
        }

        // Two stalls use up the two allowed restarts. The third stall marks outbound as exhausted
        // and asks for exit, which the first result did not.
        var first = await TickEachMinute(6);
        var second = await TickEachMinute(6);
        var spent = await TickEachMinute(6);

        Assert.Equal(("outbound", "outbound", 2), (first.RestartedWorkers.Single(), second.RestartedWorkers.Single(), restarts));
        Assert.Equal(("outbound", true, false), (spent.ExhaustedWorkers.Single(), spent.ExitRequested, first.ExitRequested));
    }

    [Fact]
    public async Task Watchdog_does_not_charge_a_paused_host_against_its_workers()
    {
        var watchdog = new WorkerWatchdog(_f.Time, TimeSpan.FromMinutes(5), 3, TimeSpan.FromMinutes(1), NullLogger<WorkerWatchdog>.Instance);
        watchdog.Register("outbound", _ => Task.CompletedTask);
        // A thirty-minute jump with no ticks looks like a paused host. The first tick afterwards
        // restarts nothing, and only then does the worker's stall time count, giving one restart
        // over the next five minutes.
        _f.Time.Advance(TimeSpan.FromMinutes(30));

        var afterPause = await watchdog.TickAsync(None);
        int restarted = 0;
        for (int i = 0; i < 5; i++)
        {
            _f.Time.Advance(TimeSpan.FromMinutes(1));
            restarted += (await watchdog.TickAsync(None)).RestartedWorkers.Count;
        }

        Assert.Equal((0, 1), (afterPause.RestartedWorkers.Count, restarted));
    }

    [Fact]
    public async Task A_pause_cleared_before_the_lanes_load_replays_it_stays_cleared()
    {
        var earlier = new CompanyLaneStore(_f.Queue, NullLogger<CompanyLaneStore>.Instance);
        await earlier.LoadAsync(None);
        // UpdateAsync stores the pause in the queue, so a later store loads it from there.
        await earlier.UpdateAsync(CompanyId, s => s.PauseForConfiguration("forbidden", _f.Time.GetUtcNow()), None);

        var lanes = new CompanyLaneStore(_f.Queue, NullLogger<CompanyLaneStore>.Instance);
        lanes.Update(CompanyId, s => s.PauseForConfiguration("forbidden", _f.Time.GetUtcNow()));
        lanes.Update(CompanyId, s => s.ClearConfigurationPause());
        // The new store cleared the same pause in memory before loading, and the load must not
        // bring back the stored pause.
        await lanes.LoadAsync(None);

        Assert.False(lanes.Get(CompanyId).IsAnyPaused);
    }

    [Theory]
    [InlineData(403, "insufficient_scope", false, true)]
    [InlineData(401, "invalid_integration_credential", true, false)]
    [InlineData(200, null, false, false)]
    public void Account_scope_refusals_open_one_episode_and_leave_the_lane_other_refusals_pause_it(
        int status, string? code, bool paused, bool episode)
    {
        // This store has no queue, so Observe works on memory alone.
        var lanes = new CompanyLaneStore();
        var result = new ApiResult<Capabilities> { Classification = ErrorClassifier.ClassifyResponse(status, code), HttpStatus = status };

        var state = lanes.Observe(CompanyId, result, _f.Time.GetUtcNow());
        bool first = lanes.ObserveAccountScope(CompanyId, result);

        // ObserveAccountScope reports an episode only on its first call for a 403
        // insufficient_scope and returns false on the repeat. A 401 pauses the lane instead, and a
        // 200 does neither.
        Assert.Equal((paused, episode, false), (state.IsAnyPaused, first, lanes.ObserveAccountScope(CompanyId, result)));
    }

    [Theory]
    [InlineData(13, true)]
    [InlineData(-2, true)]
    [InlineData(15, false)]
    public void Key_expiry_warns_inside_the_horizon_and_identity_beats_notice_beats_the_typed_expiry(int days, bool warns)
    {
        var now = _f.Time.GetUtcNow();
        // The positional order is typed, notice, then identity, as shown by what Resolve returns
        // with and without the identity value.
        var sources = new KeyExpirySources(now.AddDays(1), now.AddDays(2), now.AddDays(days));

        Assert.Equal(now.AddDays(days), sources.Resolve());
        // 13 days and an expiry already two days past both warn, while 15 days does not, so the
        // warning horizon lies between 13 and 15 days.
        Assert.Equal(warns, Lanmedor.Core.Lanes.KeyExpiryPolicy.ShouldWarn(sources.Resolve(), null, now));
        Assert.Equal(now.AddDays(2), (sources with { IdentityExpiresAt = null }).Resolve());
    }

    [Theory]
    [InlineData("maintenance.planned", "maintenance.planned")]
    [InlineData("Maintenance", AccountMonitor.GenericNoticeCode)]
    public void Notice_names_forward_only_as_lowercase_machine_codes(string name, string code) =>
        Assert.Equal(code, AccountMonitor.NoticeCode(name));

    [Theory]
    [InlineData(OutboundWriteCheck.Everyone, true, 0x2u, true, true)]
    [InlineData(OutboundWriteCheck.BuiltinUsers, true, 0x4000_0000u, false, true)]
    [InlineData(OutboundWriteCheck.AuthenticatedUsers, true, 0x1u, true, false)]
    [InlineData("S-1-5-21-1-2-3-1001", true, 0x2u, true, false)]
    [InlineData(OutboundWriteCheck.Everyone, false, 0x2u, true, false)]
    public void Outbound_write_is_too_broad_only_for_a_broad_trustee_with_an_undenied_write_right(
        string sid, bool allow, uint mask, bool toFolder, bool tooBroad)
    {
        // Allow rows test a single ACE for the SID. The deny row adds a BuiltinUsers allow that is
        // then denied for the SID, which must not count as too broad.
        FolderAce[] dacl = allow
            ? [new FolderAce(sid, true, mask, toFolder, true)]
            : [new FolderAce(OutboundWriteCheck.BuiltinUsers, true, mask, true, true), new FolderAce(sid, false, mask, true, true)];

        Assert.Equal(tooBroad, OutboundWriteCheck.GrantsBroadWrite(dacl));
    }

    [Theory]
    [InlineData(@"Z:\erp", true)]
    [InlineData(@"C:\erp", false)]
    [InlineData(@"\\server\erp", false)]
    public void Only_a_root_on_a_remote_drive_letter_is_a_mapped_drive(string root, bool mapped) =>
        Assert.Equal(mapped, SelfCheckRunner.IsMappedDriveRoot(root, new SettingsValidatorTests.Drives()));

    /// <summary>
    /// This returns whatever DACL the test sets, for any directory.
    /// </summary>
    private sealed class FixedAcl : IFolderAclReader
    {
        public IReadOnlyList<FolderAce> Dacl { get; set; } = [];

        public IReadOnlyList<FolderAce>? ReadDacl(string directory) => Dacl;
    }
}
