/*
 * These tests drive IpcServer end to end over a real named pipe, using IpcHarness and IpcClient.
 * They cover reads, the propose-then-confirm flow with its change log and audit entries, and the
 * authorization rule of each message for callers built from one fixed policy. They also check the
 * handling of framing errors, notification replay followed by push, company scoping and per-caller
 * rate limits. The last test covers the paging, coalescing and torn-line handling of the
 * authorization audit files. Each test creates and disposes its own harness, so no server state
 * carries over between tests.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Lanmedor.Core;
using Lanmedor.Core.Disk;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Microsoft.Extensions.Time.Testing;

namespace Lanmedor.Tests.Ipc;

public sealed class IpcServerTests
{
    /// <summary>
    /// The Policy JSON repeats both SIDs as literals, so a change here must be made there as well.
    /// </summary>
    private const string AnnaSid = "S-1-5-21-1-2-3-1001";
    private const string AdminGroup = "S-1-5-21-1-2-3-1010";

    /// <summary>Admins write; the RP admin group is configured; Anna manages C1 only.</summary>
    private const string Policy = """
        {"schemaVersion":"1.0","adminGroupSid":"S-1-5-21-1-2-3-1010","writeAccess":"admins",
         "companies":[{"companyId":"C1","managers":["S-1-5-21-1-2-3-1001"]}]}
        """;

    private static readonly CancellationToken Ct = CancellationToken.None;

    /// <summary>
    /// Every kind shares one SID, so even a plain "user" is the manager of C1 under Policy. "admin"
    /// adds the policy's admin group, "elevated" adds only the builtin Administrators group, and
    /// null gives no principal at all.
    /// </summary>
    private static CallerPrincipal? Caller(string? kind) => kind switch
    {
        null => null,
        "admin" => new(AnnaSid, @"PC\anna", [AdminGroup], 1),
        "elevated" => new(AnnaSid, @"PC\anna", [AccessPolicyAuthorization.BuiltinAdministratorsSid], 1),
        _ => new(AnnaSid, @"PC\anna", [], 1),
    };

    [Fact]
    public async Task A_read_request_is_answered_over_the_pipe()
    {
        await using var ipc = new IpcHarness();
        await using var client = await ipc.ConnectAsync();

        var state = await client.GetStateAsync(Ct);
        var settings = await client.GetSettingsAsync(Ct);

        // Both values come from the engine double's default State.
        Assert.Equal((DiskLevel.Warning, true), (state.DiskLevel, state.UpdatePending));
        // C1 and C2 are the companies the SettingsFixture starts with; this default harness has no
        // policy that would scope them.
        Assert.Equal(["C1", "C2"], settings.Settings.Companies.Select(c => c.CompanyId));
    }

    [Fact]
    public async Task A_proposal_confirmed_over_the_pipe_is_applied_logged_and_audited_first()
    {
        await using var ipc = new IpcHarness();
        await using var client = await ipc.ConnectAsync();
        var current = (await client.GetSettingsAsync(Ct)).Settings;

        // The with expression copies the current settings and changes only the scan interval, so
        // the proposal differs from the current settings in that one field.
        var proposed = await client.ProposeChangeAsync(new ProposeChangeRequest(current with { ScanIntervalSeconds = 10 }, []), Ct);
        // Confirmation needs both the change id and the summary hash that the proposal returned.
        var confirmed = await client.ConfirmChangeAsync(new ConfirmChangeRequest(proposed.Proposal!.ChangeId, proposed.Proposal.SummaryHash), Ct);

        // The first change confirmed on a fresh settings root is expected to yield settings
        // version 1 with no refusal.
        Assert.Equal((1L, null), (confirmed.SettingsVersion, confirmed.RefusalCode));
        Assert.Equal(10, (await client.GetSettingsAsync(Ct)).Settings.ScanIntervalSeconds);
        var log = await client.GetChangeLogPageAsync(new GetChangeLogPageRequest(null, 0), Ct);
        // The neutral identity provider records the caller as its pseudo-SID prefix followed by
        // the process user name.
        Assert.Equal(("scanIntervalSeconds", NeutralCallerIdentityProvider.PseudoSidPrefix + Environment.UserName),
            (log.Entries.Single().Field, log.Entries.Single().UserSid));
        // Only allowed entries are read. The page lists the newest first, so the confirm is
        // expected ahead of the propose.
        var (audited, _) = await ipc.Audit.ReadPageAsync(null, 10, null, null, AuthorizationAudit.Allow, Ct);
        Assert.Equal(["ConfirmChange", "ProposeChange"], audited.Select(e => e.Message));
    }

    [Fact]
    public async Task A_request_the_caller_may_not_make_is_refused_and_audited()
    {
        await using var ipc = new IpcHarness();
        await using var client = await ipc.ConnectAsync();

        // With no policy file and the neutral identity, reading the access policy fails the
        // RpAdmin rule.
        var refused = await Assert.ThrowsAsync<IpcRefusedException>(() => client.GetAccessPolicyAsync(Ct));

        Assert.Equal(IpcErrorCodes.AccessDenied, refused.Error.Code);
        var entry = Assert.Single((await ipc.Audit.ReadPageAsync(null, 10, null, null, null, Ct)).Entries);
        Assert.Equal(("GetAccessPolicy", AuthorizationAudit.Refuse, "RpAdmin", IpcErrorCodes.AccessDenied),
            (entry.Message, entry.Outcome, entry.Rule, entry.Code));
        // This call would throw if the refusal had closed the pipe.
        await client.GetStateAsync(Ct); // the connection stays open
    }

    [Fact]
    public async Task A_malformed_frame_is_answered_and_an_oversized_one_closes_the_connection()
    {
        await using var ipc = new IpcHarness();
        await using var client = await ipc.ConnectAsync();

        // The frame is cut off in the middle of its body. The reply carries nothing the client can
        // match to a pending request, so it arrives on UnmatchedResponses.
        await client.WriteFrameAsync("{\"kind\":\"request\",\"body\":"u8.ToArray(), Ct);
        var malformed = await client.UnmatchedResponses.ReadAsync(Ct);
        // Protocol version 2 is sent here, while the other calls use 1, to get VersionMismatch.
        var version = await client.SendRawAsync(IpcMessages.GetState, null, 2, Ct);
        // This succeeds, showing that neither error closed the connection.
        await client.GetStateAsync(Ct);

        Assert.Equal((false, IpcErrorCodes.MalformedRequest), (malformed.Ok, malformed.Error!.Code));
        Assert.Equal(IpcErrorCodes.VersionMismatch, version.Error!.Code);
        var prefix = new byte[4];
        // Only a four-byte little-endian length prefix is sent, announcing one byte over
        // MaxFrameBytes. The server drops the connection on the prefix alone, so the next call
        // fails with an IOException.
        BinaryPrimitives.WriteInt32LittleEndian(prefix, IpcProtocol.MaxFrameBytes + 1);
        await client.WriteRawBytesAsync(prefix, Ct);
        await Assert.ThrowsAsync<IOException>(() => client.GetStateAsync(Ct));
    }

    [Fact]
    public async Task Subscribe_replays_current_notifications_then_pushes_new_ones()
    {
        await using var ipc = new IpcHarness();
        await using var client = await ipc.ConnectAsync();
        var at = new DateTimeOffset(2026, 3, 14, 9, 0, 0, TimeSpan.Zero);
        // The notification is added before subscribing so that it is part of the replay snapshot
        // taken at subscription.
        ipc.Engine.Replay.Add(new IpcNotification(IpcNotificationKind.Alert, "disk_space_low", null, AlertSeverity.Warning, at));

        var subscribed = await client.SubscribeAsync(Ct);
        // This is raised after the subscription reply, so it can only arrive as a push and not as
        // part of the replay.
        ipc.Engine.Raise(new IpcNotification(IpcNotificationKind.Health, "health_changed", null, AlertSeverity.Info, at));

        var replayed = await client.Notifications.ReadAsync(Ct);
        var pushed = await client.Notifications.ReadAsync(Ct);

        Assert.Equal((true, 1), (subscribed.Subscribed, subscribed.ReplayedCount));
        Assert.Equal(["disk_space_low", "health_changed"], new[] { replayed.Code, pushed.Code });
        Assert.Equal(IpcNotificationKind.Health, pushed.Kind);
    }

    [Theory]
    [InlineData(null, "GetState", null, "ok")]
    [InlineData(null, "ProposeChange", null, IpcErrorCodes.CallerIdentityUnavailable)]
    [InlineData("user", "ProposeChange", null, IpcErrorCodes.AccessDenied)]
    [InlineData("admin", "ProposeChange", """{"proposed":1}""", IpcErrorCodes.MalformedRequest)]
    [InlineData("user", "SetCompanyKey", """{"companyId":"C1","newKey":" "}""", "ok")]
    [InlineData("user", "SetCompanyKey", """{"companyId":"C2","newKey":" "}""", IpcErrorCodes.AccessDenied)]
    [InlineData("user", "GetAccessPolicy", null, IpcErrorCodes.AccessDenied)]
    [InlineData("admin", "GetAccessPolicy", null, "change_action_unavailable")]
    [InlineData("admin", "GetAuthorizationAuditPage", """{"pageSize":5}""", "ok")]
    [InlineData("admin", "ProposeAdminBootstrap", """{"mode":"AddSelf"}""", IpcErrorCodes.AccessDenied)]
    [InlineData("elevated", "ProposeAdminBootstrap", """{"mode":"AddSelf"}""", "ok")]
    [InlineData("admin", "Shutdown", null, IpcErrorCodes.UnknownMessage)]
    public async Task Each_message_is_held_to_its_rule(string? caller, string message, string? payload, string expected)
    {
        await using var ipc = new IpcHarness(new IpcHarness.FixedIdentity(Caller(caller)), Policy);
        await using var client = await ipc.ConnectAsync();

        // Every row is sent raw at protocol version 1, so the payload reaches the server exactly
        // as written.
        var response = await client.SendRawAsync(message, payload is null ? null : JsonDocument.Parse(payload).RootElement, 1, Ct);

        Assert.Equal(expected, response.Ok ? "ok" : response.Error!.Code);
    }

    [Fact]
    public async Task A_company_manager_sees_only_its_companies_and_rate_limits_apply_per_caller()
    {
        await using var ipc = new IpcHarness(new IpcHarness.FixedIdentity(Caller("user")), Policy);
        await using var client = await ipc.ConnectAsync();

        var capabilities = await client.GetCallerCapabilitiesAsync(Ct);
        var settings = await client.GetSettingsAsync(Ct);
        var checks = await client.RunConnectionCheckAsync(new RunConnectionCheckRequest(), Ct);

        // The caller is neither an admin nor an installation manager, and Policy does configure an
        // admin group.
        Assert.Equal((false, false, true), (capabilities.ManageInstallation, capabilities.IsAdmin, capabilities.AdminGroupConfigured));
        Assert.Equal([new CompanyCapability("C1", true)], capabilities.Companies!);
        Assert.Equal(["C1"], settings.Settings.Companies.Select(c => c.CompanyId));
        // The engine double always reports a C2 item; the server removes it for a caller who
        // manages only C1.
        Assert.DoesNotContain(checks.Items, i => i.CompanyId == "C2");
        // The check above already used one permit, so this loop brings the total to Permits; with
        // Permits at 5, for example, four more calls run and the sixth call is refused.
        for (var i = 1; i < PerCallerRateLimiter.Permits; i++)
        {
            await client.RunConnectionCheckAsync(new RunConnectionCheckRequest(), Ct);
        }

        var limited = await Assert.ThrowsAsync<IpcRefusedException>(() => client.RunConnectionCheckAsync(new RunConnectionCheckRequest(), Ct));
        Assert.Equal("rate_limited", limited.Error.Code);
    }

    [Fact]
    public async Task An_access_kind_proposal_is_confirmed_or_cancelled_only_by_an_rp_admin()
    {
        // This policy names an admin group that the "user" caller does not belong to, and it lists
        // no company managers.
        await using var ipc = new IpcHarness(new IpcHarness.FixedIdentity(Caller("user")),
            """{"schemaVersion":"1.0","adminGroupSid":"S-1-5-21-1-2-3-1010"}""");
        var anna = new ChangeActor(@"PC\anna", Environment.MachineName, AnnaSid) { ManagesInstallation = true };
        // Both proposals are made directly on the change service, outside the pipe, by an actor
        // who manages the installation.
        var lease = ipc.Settings.Service.ProposeAction(new Action(ProposalKind.LeaseTakeover), anna).Proposal!;
        var autostart = ipc.Settings.Service.ProposeAction(new Action(ProposalKind.MachineAutostart), anna).Proposal!;
        await using var client = await ipc.ConnectAsync();

        // The refusals show that a lease takeover proposal can be neither confirmed nor cancelled
        // by a non-admin. The autostart proposal below is confirmed by the same caller.
        var confirm = await Assert.ThrowsAsync<IpcRefusedException>(() => client.ConfirmChangeAsync(new(lease.ChangeId, lease.SummaryHash), Ct));
        var cancel = await Assert.ThrowsAsync<IpcRefusedException>(() => client.CancelChangeAsync(new(lease.ChangeId), Ct));
        var confirmed = await client.ConfirmChangeAsync(new(autostart.ChangeId, autostart.SummaryHash), Ct);

        Assert.Equal((IpcErrorCodes.AccessDenied, IpcErrorCodes.AccessDenied), (confirm.Error.Code, cancel.Error.Code));
        Assert.Null(confirmed.RefusalCode);
    }

    [Fact]
    public async Task The_audit_page_reads_newest_first_coalesces_refusals_and_skips_torn_lines()
    {
        var dir = Directory.CreateTempSubdirectory("rp-audit-").FullName;
        try
        {
            // Fake time lets the test place each refusal inside or outside CoalesceWindow exactly.
            var time = new FakeTimeProvider(new DateTimeOffset(2026, 3, 14, 9, 0, 0, TimeSpan.Zero));
            using var audit = new AuthorizationAudit(new PhysicalFileSystem(), PhysicalAppendOnlyFile.Instance, dir, time);
            var anna = Caller("user");
            var bob = new CallerPrincipal("S-1-5-21-1-2-3-1002", @"PC\bob", [], 2);

            // The company id ends in a newline; the read-back below expects "(invalid)" in its
            // place.
            await audit.RecordAllowedAsync(anna, "ProposeChange", IpcAccessRule.Admin, "C1\n", Ct);
            time.Advance(TimeSpan.FromSeconds(1));
            // The first refusal from this caller for this message writes an entry and returns
            // true.
            Assert.True(await audit.RecordRefusalAsync(bob, "GetAccessPolicy", "RpAdmin", IpcErrorCodes.AccessDenied, null, Ct));
            time.Advance(TimeSpan.FromSeconds(1));
            // The same refusal one second later falls inside the window, so it is coalesced into
            // the previous entry and returns false.
            Assert.False(await audit.RecordRefusalAsync(bob, "GetAccessPolicy", "RpAdmin", IpcErrorCodes.AccessDenied, null, Ct));
            time.Advance(AuthorizationAudit.CoalesceWindow);
            // After a further full CoalesceWindow, the same refusal opens a new entry again.
            Assert.True(await audit.RecordRefusalAsync(bob, "GetAccessPolicy", "RpAdmin", IpcErrorCodes.AccessDenied, null, Ct));
            // A cut-off JSON line is appended to the file of the current day; reading must skip it
            // rather than fail.
            await File.AppendAllTextAsync(Path.Join(dir, AuthorizationAudit.FileNameFor(time.GetUtcNow())), "{\"utc\":\n");

            // With a page size of 2, the two refusal entries fill the first page, one of them
            // carrying a count of 2. The allowed entry falls to the second page, whose Next is
            // null.
            var first = await audit.ReadPageAsync(null, 2, null, null, null, Ct);
            var rest = await audit.ReadPageAsync(first.Next, 2, null, null, null, Ct);
            // Filtering by the day and by the SID of the "user" caller leaves only the allowed
            // ProposeChange entry.
            var annas = await audit.ReadPageAsync(null, 10, "2026-03-14", anna!.UserSid, null, Ct);

            Assert.Equal([2, 1], first.Entries.Select(e => e.Count));
            Assert.Equal((AuthorizationAudit.Allow, "(invalid)", null), (rest.Entries.Single().Outcome, rest.Entries[0].CompanyId, rest.Next));
            Assert.Equal("ProposeChange", annas.Entries.Single().Message);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>A proposed action of a given kind that applies without effect.</summary>
    private sealed class Action(ProposalKind kind) : IProposedAction
    {
        public ProposalKind Kind => kind;

        public IReadOnlyList<ActionChange> Changes { get; } = [new("lease", "owner", null, kind.ToString(), new SummaryLine("x", "x"))];

        public Task<string?> PrecheckAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);

        public Task<string?> ApplyAsync(ChangeActor actor, CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    }
}
