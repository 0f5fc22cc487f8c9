/*
 * Tests the reading and checking of config/access.json. AccessPolicyStore returns Absent while the
 * file is missing, rereads it after Invalidate and refuses invalid variants. Two overlapping reads
 * are held at the disk to show both get the reloaded policy. AccessPolicyOutboundOwnerCheck.Judge
 * turns a company's check mode and a file's owner SID into a verdict. AccessChangeService proposes
 * a change that the settings service then confirms, creating the admin group and writing the
 * policy. The SIDs of Anna and the admin group are shared between the Policy JSON and the Owners
 * and Accounts fakes.
 */
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Settings;
using Microsoft.Extensions.Time.Testing;
using System.Reflection;
using static Lanmedor.Tests.Settings.SettingsFixture;

namespace Lanmedor.Tests.Settings;

public sealed class AccessPolicyTests
{
    private const string Admins = "S-1-5-21-1-2-3-1010";
    private const string Anna = "S-1-5-21-1-2-3-1001";

    /// <summary>
    /// Valid base policy: company C1 enforces the owner check with Anna as both manager and
    /// outbound owner.
    /// </summary>
    private const string Policy = """
        {"schemaVersion":"1.0","adminGroupSid":"S-1-5-21-1-2-3-1010","writeAccess":"admins",
         "companies":[{"companyId":"C1","managers":["S-1-5-21-1-2-3-1001"],"outboundOwnerCheck":"enforce",
                       "outboundOwners":["S-1-5-21-1-2-3-1001"]}]}
        """;

    /// <summary>
    /// Each row replaces from with to in Policy; the first row changes nothing, and the second
    /// replaces the whole text with a policy that has no companies.
    /// </summary>
    [Theory]
    [InlineData("\"writeAccess\"", "\"writeAccess\"", null)]
    [InlineData(Policy, "{\"schemaVersion\":\"1.0\",\"adminGroupSid\":\"S-1-5-21-1-2-3-1010\"}", null)]
    [InlineData("\"managers\":[\"S-1-5-21-1-2-3-1001\"]", "\"managers\":[\"S-1-5-32-545\"]", "access_policy_invalid")]
    [InlineData("\"companyId\":\"C1\",", "\"companyId\":\"C1\",\"extra\":true,", "access_policy_invalid")]
    [InlineData("\"writeAccess\":\"admins\"", "\"writeAccess\":\"everyone\"", "access_policy_invalid")]
    [InlineData("\"adminGroupSid\":\"S-1-5-21-1-2-3-1010\"", "\"adminGroupSid\":\"admins\"", "access_policy_invalid")]
    [InlineData("}]}", "},{\"companyId\":\"C1\"}]}", "access_policy_invalid")]
    public async Task Access_json_is_read_and_an_invalid_one_refused(string from, string to, string? warning)
    {
        using var fx = new SettingsFixture();
        using var store = new AccessPolicyStore(fx.Files, Path.Join(fx.DataRoot, "config"), fx.Time);
        Assert.Same(AccessPolicySnapshot.Absent, await store.GetAsync(CancellationToken.None));
        // Guards the row: a from that is not in Policy would leave the text unchanged.
        Assert.Contains(from, Policy);
        await File.WriteAllTextAsync(store.FilePath, Policy.Replace(from, to));
        // Without Invalidate the store could keep returning the Absent snapshot it already read.
        store.Invalidate();

        var snapshot = await store.GetAsync(CancellationToken.None);

        Assert.Equal(warning, snapshot.WarningCode);
        Assert.Equal(warning is null ? Admins : null, snapshot.Document?.AdminGroupSid);
        // Valid rows let a file owned by Anna be claimed; invalid ones block every claim.
        Assert.Equal(warning is null, await new AccessPolicyOutboundOwnerCheck(store, new Owners(Anna)).MayClaimAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_read_that_comes_while_an_access_change_is_reloaded_gets_the_new_policy()
    {
        using var fx = new SettingsFixture();
        // The proxy passes every call through to fx.Files, but holds ReadAllBytesAsync until
        // Release is set.
        var files = DispatchProxy.Create<IRpFileSystem, HeldReads>();
        var held = (HeldReads)(object)files;
        held.Inner = fx.Files;
        using var store = new AccessPolicyStore(files, Path.Join(fx.DataRoot, "config"), fx.Time);
        Assert.Same(AccessPolicySnapshot.Absent, await store.GetAsync(CancellationToken.None));
        await File.WriteAllTextAsync(store.FilePath, Policy);
        store.Invalidate();

        // Both reads start while the reload's disk read is held, so the second arrives during the
        // reload.
        var reload = store.GetAsync(CancellationToken.None).AsTask();
        var read = store.GetAsync(CancellationToken.None).AsTask();
        held.Release.SetResult();

        Assert.Equal(Admins, (await reload).Document?.AdminGroupSid);
        Assert.Equal(Admins, (await read).Document?.AdminGroupSid);
    }

    [Theory]
    [InlineData("enforce", Anna, OutboundOwnerVerdict.Allowed)]
    [InlineData("enforce", Admins, OutboundOwnerVerdict.DeniedForeignOwnerSid)]
    [InlineData("enforce", null, OutboundOwnerVerdict.DeniedForeignOwnerSid)]
    [InlineData("warn", Admins, OutboundOwnerVerdict.AllowedObserveOnlyForeignOwnerSid)]
    [InlineData("off", Admins, OutboundOwnerVerdict.Allowed)]
    [InlineData(null, Admins, OutboundOwnerVerdict.BlockedByPolicyUnavailable)]
    public void The_outbound_owner_check_judges_file_owners_by_the_company_mode(string? mode, string? owner, OutboundOwnerVerdict verdict)
    {
        // A null mode stands for an unusable policy; any other mode replaces "enforce" for C1. For
        // example, "warn" with an owner that is not Anna gives AllowedObserveOnlyForeignOwnerSid.
        var policy = mode is null
            ? AccessPolicySnapshot.Invalid
            : AccessPolicyStore.Parse(System.Text.Encoding.UTF8.GetBytes(Policy.Replace("\"enforce\"", $"\"{mode}\"")));

        Assert.Equal(verdict, AccessPolicyOutboundOwnerCheck.Judge(policy, "C1", ["a.xml"], _ => owner));
    }

    [Fact]
    public async Task An_access_change_creates_the_admin_group_and_writes_access_json_on_confirm()
    {
        using var fx = new SettingsFixture();
        using var store = new AccessPolicyStore(fx.Files, Path.Join(fx.DataRoot, "config"), fx.Time);
        var accounts = new Accounts();
        var access = new AccessChangeService(fx.Service, store, accounts, fx.Files, multiSession: false);
        var actor = SettingsFixture.Anna;

        // Proposed against the absent-file fingerprint, with ops to create the admin group and add
        // Anna.
        var proposed = await access.ProposeAsync(new RpAccessV1 { WriteAccess = AccessWriteMode.Admins }, AccessFileRead.AbsentFingerprint,
            [new AccessGroupOp(AccessGroupOpKind.CreateAdminGroup), new AccessGroupOp(AccessGroupOpKind.AddMember, null, Anna)],
            slovakNames: false, actor, CancellationToken.None);
        // A second proposal with another fingerprint is refused while the first is still open.
        Assert.Equal("access_change_conflict", (await access.ProposeAsync(
            new RpAccessV1(), "0000", [], false, actor, CancellationToken.None)).RefusalCode);
        // The proposal is open in the settings service as an Access kind, so confirming goes
        // through fx.Service.
        Assert.True(fx.Service.TryGetOpenProposal(proposed.Proposal!.ChangeId, out _, out var kind));
        Assert.Equal(ProposalKind.Access, kind);
        var confirmed = await fx.Service.ConfirmAsync(
            proposed.Proposal.ChangeId, proposed.Proposal.SummaryHash, actor, CancellationToken.None);

        Assert.Null(confirmed.RefusalCode);
        // Admins is the SID the Accounts fake hands out for every created group.
        Assert.Equal([Anna], accounts.Members[Admins]);
        var policy = await access.GetPolicyAsync(CancellationToken.None);
        Assert.Equal((true, Admins, AccessWriteMode.Admins), (policy.Usable, policy.Document!.AdminGroupSid, policy.Document.WriteAccess));
        Assert.Equal([Anna], policy.AdminGroup!.Members!.Select(m => m.Sid));
        // The confirm logs the group creation under the English name, since slovakNames was false.
        Assert.Contains(fx.LogRows(), r => (r.Category, r.Field, r.New) == ("access", "groups.create", "RP Administrators"));
    }

    /// <summary>The disk, with every whole-file read held until the test releases it.</summary>
    private class HeldReads : DispatchProxy
    {
        public IRpFileSystem Inner { get; set; } = null!;

        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Methods are matched by name only, so any overload named ReadAllBytesAsync is held as
        /// well. Continuations of Release run asynchronously, so SetResult does not run the reads
        /// on the test's thread.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod!.Name == nameof(IRpFileSystem.ReadAllBytesAsync)
                ? Release.Task.ContinueWith(_ => (Task<byte[]>)targetMethod.Invoke(Inner, args)!).Unwrap()
                : targetMethod.Invoke(Inner, args);
    }

    /// <summary>Every file is owned by one SID.</summary>
    private sealed class Owners(string? owner) : IFileOwnerReader
    {
        public string? ReadOwnerSid(string path) => owner;
    }

    /// <summary>Anna's machine: her account, and the RP-managed groups this test creates.</summary>
    private sealed class Accounts : ILocalAccounts
    {
        public Dictionary<string, List<string>> Members { get; } = new(StringComparer.Ordinal);

        private readonly Dictionary<string, (string Name, RpManagedGroupPurpose Purpose)> _groups = new(StringComparer.Ordinal);

        public IReadOnlyList<LocalAccount> List() => [new(Anna, @"PC\anna", null, LocalAccountKind.User)];

        public string? ResolveName(string sid) => sid == Anna ? @"PC\anna" : _groups.TryGetValue(sid, out var g) ? g.Name : null;

        public bool IsGroup(string sid) => _groups.ContainsKey(sid);

        public bool IsRpManagedGroup(string groupSid) => _groups.ContainsKey(groupSid);

        public IReadOnlyList<string>? MembersOf(string groupSid) => Members.GetValueOrDefault(groupSid);

        public string? FindRpManagedGroup(RpManagedGroupPurpose purpose)
            => _groups.Where(g => g.Value.Purpose == purpose).Select(g => g.Key).FirstOrDefault();

        public string CreateRpManagedGroup(RpManagedGroupPurpose purpose, bool slovakName)
        {
            // Every purpose gets the SID Admins, so a second create would overwrite the first
            // group and empty its members.
            _groups[Admins] = (RpManagedGroups.Name(purpose, slovakName), purpose);
            Members[Admins] = [];
            return Admins;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a group that was never created, since the Dictionary
        /// indexer is used.
        /// </summary>
        public void AddMember(string groupSid, string memberSid) => Members[groupSid].Add(memberSid);

        public void RemoveMember(string groupSid, string memberSid) => Members[groupSid].Remove(memberSid);

        public bool IsDomainJoined => false;

        public string? ComputerAccountName => null;
    }
}
