/*
 * Drives the settings change service from start to finish over a fresh fixture. A change is first
 * proposed, which returns a change id and a summary hash. It is then confirmed by the same actor
 * with that hash, and only after that is it written to the store, the secret store and the change
 * log. The tests check that each refusal path gives its own code and leaves the stored file where
 * the last successful confirmation put it. They also check that only the proposer can cancel, and
 * that loading re-validates settings.json against both the JSON schema and the rules.
 */
using System.Text;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Settings;
using static Lanmedor.Tests.Settings.SettingsFixture;

namespace Lanmedor.Tests.Settings;

public sealed class SettingsChangeTests
{
    /// <summary>
    /// A second actor whose account and SID differ from Anna's, used to show that confirm and
    /// cancel are bound to the proposer.
    /// </summary>
    private static readonly ChangeActor Bob = new(@"PC\bob", "PC", "S-1-5-21-1-2-3-1002");

    [Fact]
    public async Task A_confirmed_proposal_is_written_to_settings_json_and_logged()
    {
        using var fx = new SettingsFixture();
        RoutingChangedEventArgs? routing = null;
        // Captures the event arguments so the test can see the routing table the service publishes
        // once the change is confirmed.
        fx.Service.RoutingChanged += (_, e) => routing = e;
        // One proposal changes three things at once: the scan interval (30 by default, 10 here), a
        // new JU company C3, and an inbound rule for it. Each becomes its own summary row.
        var proposed = fx.Service.Current with
        {
            ScanIntervalSeconds = 10,
            Companies = [.. fx.Service.Current.Companies, Company("C3", "2020000003", ModuleId.JU)],
            Routing = [.. fx.Service.Current.Routing, Rule("0245:2020000003", "C3", ModuleId.JU, "2020000003")],
        };

        // The key for C3 travels beside the settings, not inside them. Propose only returns the
        // proposal, and nothing is stored until ConfirmAsync is given the change id and hash.
        var result = fx.Service.Propose(new SettingsChangeRequest(proposed, [new KeyChange("C3", new SecretString("k3"))]), Anna);
        var confirmed = await fx.Service.ConfirmAsync(
            result.Proposal!.ChangeId, result.Proposal.SummaryHash, Anna, CancellationToken.None);

        // Each fixture starts from a fresh service, so the first confirmed change yields version
        // 1.
        Assert.Equal(1, confirmed.SettingsVersion);
        var stored = await fx.Store.LoadAsync(CancellationToken.None);
        Assert.Equal((1L, 10, "C3"), (stored!.SettingsVersion, stored.ScanIntervalSeconds, stored.Companies[^1].CompanyId));
        // The stored secret is a wrapped value. TryOpen unwraps it into the origin it is bound to
        // (the server base URL with its HTTPS port made explicit and no trailing slash) and the
        // key itself.
        Assert.True(KeyOriginBinding.TryOpen(fx.Secrets.Keys["C3"], out var origin, out var key));
        Assert.Equal(("https://rp.example:443", "k3"), (origin, key.Reveal()));
        Assert.Equal("0245:2020000003", routing!.RoutingTable[^1].ParticipantId);

        // Every row carries the same change id and Windows user, and the row count equals the
        // summary count, so each summary line is logged exactly once.
        var rows = fx.LogRows();
        Assert.All(rows, r => Assert.Equal((result.Proposal.ChangeId, @"PC\anna"), (r.ChangeId, r.WindowsUser)));
        Assert.Contains(rows, r => (r.Field, r.Old, r.New) == ("scanIntervalSeconds", "30", "10"));
        Assert.Contains(rows, r => (r.Field, r.Old, r.New, r.CompanyId) == ("companies[C3]", null, "live", "C3"));
        Assert.Contains(rows, r => (r.Category, r.New) == ("key", "replaced"));
        Assert.Equal(result.Proposal.Summary.Count, rows.Count);
    }

    [Fact]
    public async Task Stale_foreign_or_altered_confirmations_are_refused()
    {
        using var fx = new SettingsFixture();
        var service = fx.Service;
        // Local helpers; a proposal that only changes the scan interval is never empty as long as
        // the value differs from the current one.
        ChangeProposal Propose(int scan) => service.Propose(
            new SettingsChangeRequest(service.Current with { ScanIntervalSeconds = scan }, []), Anna).Proposal!;
        Task<ConfirmResult> Confirm(ChangeProposal p, ChangeActor actor, string? hash = null)
            => service.ConfirmAsync(p.ChangeId, hash ?? p.SummaryHash, actor, CancellationToken.None);

        // A document whose SettingsVersion differs from the current one is refused as stale at
        // proposal time, before any confirmation.
        Assert.Equal("change_stale", service.Propose(
            new SettingsChangeRequest(service.Current with { SettingsVersion = 5, RetryCap = 20 }, []), Anna).RefusalCode);
        // Proposing the current document with no key changes leaves nothing to confirm.
        Assert.Equal("change_empty", service.Propose(new SettingsChangeRequest(service.Current, []), Anna).RefusalCode);

        // Two open proposals can coexist against the same base version.
        var first = Propose(10);
        var second = Propose(20);
        // After these refusals the first proposal can no longer be confirmed, even with the right
        // actor and hash.
        Assert.Equal("change_proposer_mismatch", (await Confirm(first, Bob)).RefusalCode);
        // A well-formed 64-character hash that is not the proposal's own.
        Assert.Equal("change_hash_mismatch", (await Confirm(first, Anna, new string('0', 64))).RefusalCode);
        Assert.Equal("change_already_used", (await Confirm(first, Anna)).RefusalCode);
        Assert.Equal("change_unknown", (await service.ConfirmAsync("nope", "x", Anna, CancellationToken.None)).RefusalCode);

        // The second proposal is still confirmable and moves the version from 0 to 1.
        Assert.Equal(1, (await Confirm(second, Anna)).SettingsVersion);
        // This proposal is made at version 1; confirming another proposal moves the version to 2,
        // so its base no longer matches.
        var stale = Propose(15);
        Assert.Equal(2, (await Confirm(Propose(25), Anna)).SettingsVersion);
        Assert.Equal("change_stale", (await Confirm(stale, Anna)).RefusalCode);

        var late = Propose(5);
        // Advancing the fake clock by exactly ProposalLifetime is enough for expiry.
        fx.Time.Advance(SettingsChangeService.ProposalLifetime);
        Assert.Equal("change_expired", (await Confirm(late, Anna)).RefusalCode);
        // The file still holds 25 from the last successful confirmation, so none of the refused
        // confirmations wrote anything.
        Assert.Equal(25, (await fx.Store.LoadAsync(CancellationToken.None))!.ScanIntervalSeconds);
    }

    [Fact]
    public async Task A_cancel_ends_only_the_proposers_own_open_proposal()
    {
        using var fx = new SettingsFixture();
        var proposal = fx.Service.Propose(
            new SettingsChangeRequest(fx.Service.Current with { RetryCap = 20 }, []), Anna).Proposal!;

        // A cancel by another actor is refused and the proposal stays open, as the next assertion
        // shows.
        Assert.Equal(CancelOutcome.NotProposer, fx.Service.Cancel(proposal.ChangeId, Bob));
        Assert.True(fx.Service.TryGetOpenProposal(proposal.ChangeId, out _, out var kind));
        Assert.Equal(ProposalKind.Settings, kind);
        Assert.Equal(CancelOutcome.Cancelled, fx.Service.Cancel(proposal.ChangeId, Anna));
        // A second cancel finds nothing open, and confirming a cancelled proposal is reported as
        // already used rather than unknown.
        Assert.Equal(CancelOutcome.NotOpen, fx.Service.Cancel(proposal.ChangeId, Anna));
        var confirm = await fx.Service.ConfirmAsync(proposal.ChangeId, proposal.SummaryHash, Anna, CancellationToken.None);
        Assert.Equal("change_already_used", confirm.RefusalCode);
        // Neither the settings file nor the change log directory exists, so a cancelled change
        // leaves nothing on disk.
        Assert.False(fx.Files.FileExists(fx.Store.SettingsPath));
        Assert.False(fx.Files.DirectoryExists(fx.Log.DirectoryPath));
    }

    [Fact]
    public void A_company_change_reports_errors_in_the_companys_own_terms()
    {
        using var fx = new SettingsFixture();
        // DIC "123" breaks the branch rule, and a SKLD rule is outbound-only. Errors are reported
        // relative to the company ("company.…") and to the request's own routing list, not as
        // companies[1] in the full document.
        var result = fx.Service.ProposeCompanyChange(new CompanyChangeRequest(
            "C2", 0, Company("C2", "123"), [Rule("0245:2", "C2", ModuleId.SKLD, "2020000002")], []), Anna);

        Assert.Equal("settings_invalid", result.RefusalCode);
        Assert.Equal(
            [new SettingsError("branch_dic_invalid", "company.branches[0].dic"),
             new SettingsError("routing_module_not_inbound", "routing[0].module")],
            result.Errors);
    }

    /// <summary>
    /// Each row swaps a fragment of the serialized valid document. Schema errors point with a JSON
    /// pointer, rule errors with a dotted path. The third row replaces the fragment with itself, so
    /// the round trip must load. In the last row the C1 rule is retargeted to C2, whose only branch
    /// is PU with DIC 2020000002, so no branch matches the rule.
    /// </summary>
    [Theory]
    [InlineData("\"retryCap\": 340", "\"retryCap\": 340, \"extra\": 1", "settings_schema_invalid", "/extra")]
    [InlineData("\"retryCap\": 340", "\"retryCap\": \"340\"", "settings_schema_invalid", "/retryCap")]
    [InlineData("\"participantId\": \"0245:2020000001\"", "\"participantId\": \"0245:2020000001\"", null, null)]
    [InlineData("\"companyId\": \"C1\",\n      \"module\"", "\"companyId\": \"C2\",\n      \"module\"", "routing_target_unknown", "routing[0]")]
    public async Task An_invalid_settings_json_is_refused_at_load(string from, string to, string? code, string? field)
    {
        using var fx = new SettingsFixture();
        var text = Encoding.UTF8.GetString(SettingsJson.Serialize(Valid()));
        // Ensures the replacement really hits; a change in serializer formatting would otherwise
        // let Replace do nothing unnoticed.
        Assert.Contains(from, text);
        await File.WriteAllTextAsync(fx.Store.SettingsPath, text.Replace(from, to));

        // The load task is started once and awaited by whichever branch applies.
        var load = fx.Store.LoadAsync(CancellationToken.None);

        if (code is null)
        {
            Assert.Equal(Valid().Routing, (await load)!.Routing);
            return;
        }
        var refused = await Assert.ThrowsAsync<SettingsInvalidException>(() => load);
        Assert.Equal(new SettingsError(code, field!), Assert.Single(refused.Errors));
    }
}
