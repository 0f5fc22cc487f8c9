using System.Linq;
using System.Text.RegularExpressions;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using S = System.String;

namespace Lanmedor.Settings;

/// <summary>
/// The access page's command path. It plans a change of the access document and of the RP-managed
/// group memberships, hands it to <see cref="SettingsChangeService.ProposeAction"/> as one proposal,
/// and applies it once approved. <c>GetPolicyAsync</c> always reads the file on disk, never a proposal.
/// Schema validity and the SID rules are checked through <see cref="AccessPolicyStore"/> itself.
/// </summary>
public sealed class AccessChangeService
{
    /// <summary>One save never plans more group changes than this.</summary>
    public const int MaxGroupOps = 64;

    /// <summary>The actor name of a proposal made by the installer.</summary>
    public const S InstallerActor = "installer";

    // The builtin Administrators group.
    internal const S BuiltinAdministratorsSid = "S-1-5-32-544";

    // Service accounts can never be a group member or a bootstrap caller.
    private static readonly string[] ServiceSids = ["S-1-5-18", "S-1-5-19", "S-1-5-20"];

    private readonly SettingsChangeService _settings;
    private readonly AccessPolicyStore _store;
    private readonly ILocalAccounts _accounts;
    private readonly IRpFileSystem _fileSystem;
    private readonly bool _multiSession;

    /// <summary>The service construction site — injectable.</summary>
    public AccessChangeService(
        SettingsChangeService settings,
        AccessPolicyStore store,
        ILocalAccounts accounts,
        IRpFileSystem fileSystem,
        bool multiSession)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(fileSystem);
        _settings = settings;
        _store = store;
        _accounts = accounts;
        _fileSystem = fileSystem;
        _multiSession = multiSession;
    }

    /// <summary>The directory adapter.</summary>
    public ILocalAccounts Accounts => _accounts;

    /// <summary>
    /// The effective access policy. SIDs resolve to names through the directory adapter;
    /// an unresolvable SID is kept with no name rather than being dropped.
    /// </summary>
    public async Task<AccessPolicyView> GetPolicyAsync(CancellationToken cancellationToken)
    {
        var file = await _store.ReadFileAsync(cancellationToken).ConfigureAwait(false);
        var document = file.Usable ? file.Snapshot!.Document : null;

        var names = new List<AccountName>();
        // Distinct keeps a SID named in several roles down to one resolved entry.
        foreach (var sid in document is null ? new List<string>() : SidsOf(document).Distinct(StringComparer.Ordinal).ToList())
            names.Add(Resolve(sid));

        var adminGroup = AdminGroupView(document?.AdminGroupSid);

        return new AccessPolicyView(
            document,
            file.Fingerprint,
            Exists: file.Exists,
            Usable: file.Usable,
            Names: names,
            AdminGroup: adminGroup,
            LastGoodAvailable: await LastGoodAsync(cancellationToken).ConfigureAwait(false) is not null);
    }

    /// <summary>
    /// Who may approve an access decision: the resolvable members of the RP-managed administrators
    /// group the document names. Falls back to the name of the administrators group itself (or the
    /// builtin Administrators group) when no member can be named.
    /// </summary>
    public async Task<AdminContactsView> GetAdminContactsAsync(CancellationToken cancellationToken)
    {
        var document = (await _store.GetAsync(cancellationToken).ConfigureAwait(false)).Document;
        var groupSid = document?.AdminGroupSid ?? BuiltinAdministratorsSid;

        // Members are listed only for an RP-managed group. A foreign group, or no group at all,
        // falls through to a group name.
        if (document?.AdminGroupSid is { } explicitSid && _accounts.IsRpManagedGroup(explicitSid))
        {
            var members = _accounts.MembersOf(explicitSid);
            // An unknown or empty membership falls through to the group's own name.
            if (members is not null)
            {
                // Members whose names cannot be resolved are dropped before sorting.
                var rp = members.Select(m => _accounts.ResolveName(m)).OfType<string>()
                    .Order(StringComparer.CurrentCulture).ToList();
                if (rp.Count > 0)
                    return new AdminContactsView(rp, NamesAreGroup: false, document.AdminContact);
            }
        }

        var named = _accounts.ResolveName(groupSid);
        // An unresolvable group yields an empty list, not the raw SID.
        return new AdminContactsView(named is null ? Array.Empty<S>() : [named], NamesAreGroup: true, document?.AdminContact);
    }

    /// <summary>
    /// Plans and proposes a changed document together with its group operations. Every refusal
    /// happens here, while nothing has been written.
    /// </summary>
    /// <param name="baseFingerprint">The access file's fingerprint when the window read it — a file
    /// changed since then refuses the proposal.</param>
    /// <param name="groupOps">The group changes of the same save; null or empty when only the
    /// document changed.</param>
    /// <param name="slovakNames">Whether a group this save creates gets its Slovak name.</param>
    public async Task<ProposeResult> ProposeAsync(
        RpAccessV1 document,
        S baseFingerprint,
        IReadOnlyList<AccessGroupOp> groupOps,
        bool slovakNames,
        ChangeActor proposer,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrEmpty(baseFingerprint);
        ArgumentNullException.ThrowIfNull(proposer);

        var file = await _store.ReadFileAsync(cancellationToken).ConfigureAwait(false);
        // The fingerprint is compared ordinally. Any edit since the window read the file refuses,
        // even one that would not clash with this save.
        if (!string.Equals(file.Fingerprint, baseFingerprint, StringComparison.Ordinal))
            return ProposeResult.Refused("access_change_conflict");

        var current = file.Usable ? file.Snapshot!.Document : null;
        // A null list is accepted here despite the non-nullable parameter type.
        var plan = Plan(current, document, groupOps ?? Array.Empty<AccessGroupOp>(), slovakNames);
        return plan.Refusal is { } refusal
            ? ProposeResult.Refused(refusal)
            : _settings.ProposeAction(new AccessAction(this, ProposalKind.Access, plan, file), proposer);
    }

    /// <summary>
    /// The bootstrap path — proposes the caller as a member of the RP-managed administrators group
    /// (creating the group when there is none), or restores the last-good copy of a damaged file.
    /// <para>The returned second element lists the kinds of the proposed lines when the proposal was
    /// accepted, and is empty otherwise.</para></summary>
    public async Task<(ProposeResult, IReadOnlyList<S>)> ProposeBootstrapAsync(
        AdminBootstrapMode mode,
        S callerSid,
        bool slovakNames,
        ChangeActor proposer,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(callerSid);
        ArgumentNullException.ThrowIfNull(proposer);
        // The caller must be a well-formed, specific, non-service SID before anything is read.
        if (Array.Exists(ServiceSids, s => StringComparer.Ordinal.Equals(s, callerSid))
            || AccessPolicyStore.IsBroadSid(callerSid) || !IsSid(callerSid))
            return (ProposeResult.Refused("access_change_invalid"), Array.Empty<S>());

        var file = await _store.ReadFileAsync(cancellationToken).ConfigureAwait(false);

        AccessPlan plan;
        switch (mode)
        {
            case AdminBootstrapMode.AddSelf:
            case AdminBootstrapMode.TakeOver:
            {
                // A first set-up never replaces an existing file it cannot read.
                if (!file.Usable && file.Exists && mode == AdminBootstrapMode.AddSelf)
                    return (ProposeResult.Refused("access_policy_invalid"), Array.Empty<S>());

                var current = file.Usable ? file.Snapshot!.Document : null;
                var managed = _accounts.FindRpManagedGroup(RpManagedGroupPurpose.Administrators);
                // AddSelf refuses when the document records a group other than the RP-managed one,
                // including when no RP-managed group exists yet. TakeOver overwrites the recorded
                // SID.
                if (mode == AdminBootstrapMode.AddSelf && current?.AdminGroupSid is { } recorded
                    && !string.Equals(recorded, managed, StringComparison.Ordinal))
                    return (ProposeResult.Refused("bootstrap_admin_group_foreign"), Array.Empty<S>());

                // An unreadable file is repaired from the last-good copy where one exists.
                var lastGood = current is null && file.Exists
                    ? (await LastGoodAsync(cancellationToken).ConfigureAwait(false))?.document
                    : null;
                // The base is the current document, then the last-good copy, then an empty
                // document. AdminGroupSid is null when no managed group exists, and the apply
                // fills it after creating the group.
                var proposed = (current ?? lastGood ?? new RpAccessV1()) with { AdminGroupSid = managed };

                var groupOps = new List<AccessGroupOp>(2);
                if (managed is not null)
                    groupOps.Add(new AccessGroupOp(AccessGroupOpKind.AddMember, managed, callerSid));
                else
                {
                    // No RP-managed administrators group yet: create it and add the caller.
                    groupOps.Add(new AccessGroupOp(AccessGroupOpKind.CreateAdminGroup, null, null));
                    groupOps.Add(new AccessGroupOp(AccessGroupOpKind.AddMember, null, callerSid));
                }

                // The diff base is the last-good copy when the file is unreadable, so the lines
                // show changes relative to what is being restored.
                plan = Plan(current ?? lastGood, proposed, groupOps, slovakNames);
                // This only applies when the file exists but cannot be read and the base holds no
                // companies, for example when no valid last-good copy was found.
                if (plan.Refusal is null && !file.Usable && file.Exists && (proposed.Companies?.Count ?? 0) == 0)
                {
                    // The unreadable file's company entries are not carried over.
                    plan = plan with
                    {
                        Lines =
                        [
                            .. plan.Lines,
                            new PlannedLine("companies-cleared", new ActionChange(
                                "access", "companies", "unusable", "[]",
                                SettingsText.Line("Line_AccessCompaniesCleared"), null)),
                        ],
                    };
                }
                break;
            }

            case AdminBootstrapMode.RestoreLastGood:
            {
                // Only an existing file that cannot be used is restored, and only from a valid copy.
                var last = file.Usable || !file.Exists ? null : await LastGoodAsync(cancellationToken).ConfigureAwait(false);
                if (last is not { } restore) return (ProposeResult.Refused("access_change_invalid"), Array.Empty<S>());
                // A restore plan has no Document and no group ops, and ApplyAsync takes its
                // Restore branch.
                plan = new AccessPlan(restore, Array.Empty<AccessGroupOp>(), slovakNames,
                    [
                        new PlannedLine("restore-last-good", new ActionChange(
                            "access", "access.json", "unusable", "last-good",
                            SettingsText.Line("Line_AccessRestoreLastGood"), null)),
                    ],
                    null);
                break;
            }

            default:
                return (ProposeResult.Refused("access_change_invalid"), Array.Empty<S>());
        }

        if (plan.Refusal is not null) return (ProposeResult.Refused(plan.Refusal), Array.Empty<S>());
        var result = _settings.ProposeAction(new AccessAction(this, ProposalKind.Bootstrap, plan, file), proposer);
        // The kinds, such as "admin-member-add", tell the caller what the accepted bootstrap will
        // do.
        return (result, result.IsAccepted ? plan.Lines.Select(l => l.Kind).ToList() : Array.Empty<S>());
    }

    /// <summary>Plans a save's group changes alone. Returns the planned changes, or the refusal code
    /// of the first operation that fails; nothing is written here.</summary>
    public (IReadOnlyList<ActionChange> Changes, S? Refusal) PlanGroupOps(IReadOnlyList<AccessGroupOp> ops, bool slovakNames)
    {
        ArgumentNullException.ThrowIfNull(ops);
        // Creating the administrators group belongs to a document save, never to this path; a member
        // op may only name the RP-managed ERP users group.
        if (Array.Exists(ops.ToArray(), o => o?.Kind is AccessGroupOpKind.CreateAdminGroup))
            return ([], "access_change_invalid");
        var erpUsers = _accounts.FindRpManagedGroup(RpManagedGroupPurpose.ErpUsers);
        // When no RP-managed ERP users group exists, erpUsers is null and every member op naming a
        // group refuses. A group-less member op passes this filter and is judged by
        // ValidateGroupOps.
        if (Array.Exists(ops.ToArray(), o => o?.Kind is AccessGroupOpKind.AddMember or AccessGroupOpKind.RemoveMember
            && o.GroupSid is not null && !string.Equals(o.GroupSid, erpUsers, StringComparison.Ordinal)))
            return ([], "access_change_invalid");
        var lines = new List<PlannedLine>();
        var refusal = ValidateGroupOps(ops, slovakNames, lines);
        return (lines.Select(l => l.Change).ToList(), refusal);
    }

    /// <summary>Executes group operations against the local machine: the creations first, then the
    /// member changes.</summary>
    /// <returns>The group SIDs the creations resolved to, by purpose, plus the refusal code, or null.</returns>
    public (IReadOnlyDictionary<RpManagedGroupPurpose, S> GroupSids, S? Refusal) ExecuteGroupOps(
        IReadOnlyList<AccessGroupOp> ops, bool slovakNames)
    {
        ArgumentNullException.ThrowIfNull(ops);
        var created = new Dictionary<RpManagedGroupPurpose, S>();
        try
        {
            // Creations run first so that group-less member ops in the same save find the new
            // group in created.
            foreach (var op in ops.Where(o => o.Kind is AccessGroupOpKind.CreateAdminGroup or AccessGroupOpKind.CreateErpUsersGroup))
            {
                var purpose = op.Kind is AccessGroupOpKind.CreateAdminGroup
                    ? RpManagedGroupPurpose.Administrators : RpManagedGroupPurpose.ErpUsers;
                created[purpose] = _accounts.CreateRpManagedGroup(purpose, slovakNames);
            }
            foreach (var op in ops.Where(o => o.Kind is AccessGroupOpKind.AddMember or AccessGroupOpKind.RemoveMember))
            {
                // A member op without a group targets the group this save created.
                var target = op.GroupSid ?? created.Values.Single();
                if (!_accounts.IsRpManagedGroup(target) || op.MemberSid is not { } member)
                    return (created, "group_not_rp_managed");
                if (op.Kind is AccessGroupOpKind.AddMember) _accounts.AddMember(target, member);
                else _accounts.RemoveMember(target, member);
            }
        }
        catch (LocalAccountsException)
        {
            return (created, "local_group_failed");
        }
        return (created, null);
    }

    /// <summary>
    /// Copies the installed usable access file to the last-good path, unless the copy already holds
    /// the same bytes.
    /// </summary>
    public async Task SnapshotLastGoodAsync(CancellationToken cancellationToken)
    {
        var file = await _store.ReadFileAsync(cancellationToken).ConfigureAwait(false);
        if (!file.Usable || file.Bytes is not { } bytes) return;
        var last = await LastGoodAsync(cancellationToken).ConfigureAwait(false);
        // Comparing the bytes avoids rewriting the last-good copy when the file has not changed
        // since the last snapshot.
        if (last is not null && last.Value.bytes.AsSpan().SequenceEqual(bytes)) return; // unchanged — nothing to write
        await WriteAtomicAsync(_store.LastGoodPath, bytes, cancellationToken).ConfigureAwait(false);
    }

    // The last-good copy, read and validated: a missing, reparse-point, oversize or invalid file
    // reads as absent. Returns the bytes together with the parsed document.
    internal async Task<(byte[] bytes, RpAccessV1 document)?> LastGoodAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A reparse point is treated as absent rather than followed.
            if (!_fileSystem.FileExists(_store.LastGoodPath) || _fileSystem.IsReparsePoint(_store.LastGoodPath)) return null;
            var bytes = await _fileSystem.ReadAllBytesAsync(_store.LastGoodPath, AccessPolicyStore.MaxFileBytes, cancellationToken).ConfigureAwait(false);
            var snapshot = AccessPolicyStore.Parse(bytes);
            return snapshot is { IsInvalid: false, Document: var document } && document is not null
                ? (bytes, document)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Writes to a sibling temporary file, then moves it over the destination.
    private async Task WriteAtomicAsync(S path, byte[] bytes, CancellationToken cancellationToken)
    {
        // A fixed ".tmp" sibling in the same directory means the move replaces the destination
        // within that directory.
        var tmp = path + ".tmp";
        await _fileSystem.WriteDurableAsync(tmp, bytes, cancellationToken).ConfigureAwait(false);
        _fileSystem.Move(tmp, path, overwrite: true);
    }

    /// <summary>One save's plan: the document's validation, the group operations' validation, the
    /// last-administrator protection, and the lines the proposal shows.</summary>
    private AccessPlan Plan(RpAccessV1? current, RpAccessV1 proposed, IReadOnlyList<AccessGroupOp> ops, bool slovakNames)
    {
        // Oversized lists refuse before any directory lookup is done.
        if (ops.Count > MaxGroupOps) return AccessPlan.Refuse("access_change_invalid");
        // The version is forced before the schema check, so a caller-supplied version never
        // reaches the file.
        proposed = proposed with { SchemaVersion = "1.0" };
        // At most one administrators-group creation per save, never an ERP users group creation, and
        // only while the document names no administrators group.
        var createsAdmins = ops.Count(o => o?.Kind is AccessGroupOpKind.CreateAdminGroup);
        if (createsAdmins > 1 || ops.Any(o => o?.Kind is AccessGroupOpKind.CreateErpUsersGroup)
            || (createsAdmins == 1 && proposed.AdminGroupSid is not null))
            return AccessPlan.Refuse("access_change_invalid");

        // The whole change must satisfy the Service's own schema.
        if (AccessPolicyStore.Parse(AccessJson.Serialize(proposed)).IsInvalid)
            return AccessPlan.Refuse("access_change_invalid");

        // Under multi-session, writeAccess Interactive is refused.
        if (_multiSession && proposed.WriteAccess is AccessWriteMode.Interactive)
            return AccessPlan.Refuse("access_change_invalid");

        // Only SIDs the change introduces must resolve. A SID already in the current document may
        // belong to a deleted account and stays allowed.
        var known = current is null ? new HashSet<S>(StringComparer.Ordinal) : SidsOf(current).ToHashSet(StringComparer.Ordinal);
        var newSids = SidsOf(proposed).Where(s => !known.Contains(s));
        // Every SID the change adds must exist.
        if (newSids.Any(s => _accounts.ResolveName(s) is null))
            return AccessPlan.Refuse("account_unresolvable");

        var lines = new List<PlannedLine>();
        var refusal = ValidateGroupOps(ops, slovakNames, lines);
        if (refusal is not null) return AccessPlan.Refuse(refusal);

        // Administrator protection: the final membership of the administrators group is computed
        // from the plan, so a save that would leave it empty refuses.
        var adminGroup = createsAdmins == 1 ? null : proposed.AdminGroupSid;
        // The final membership is the current one plus the adds minus the removes aimed at this
        // group. Example: members {A} with ops "remove A" leaves {}, which refuses. A creation
        // with "add B" gives {B}, which passes. An unreadable membership starts from {}, so only
        // adds count.
        if (createsAdmins == 1 || (adminGroup is not null && _accounts.IsRpManagedGroup(adminGroup)))
        {
            var final = adminGroup is null
                ? new HashSet<S>(StringComparer.Ordinal)
                : (_accounts.MembersOf(adminGroup)?.ToHashSet(StringComparer.Ordinal) ?? new HashSet<S>(StringComparer.Ordinal));
            // ValidateGroupOps has already refused null entries, so o.Kind cannot meet a null
            // here.
            foreach (var op in ops.Where(o => o.Kind is AccessGroupOpKind.AddMember or AccessGroupOpKind.RemoveMember
                && ((o.GroupSid is not null && string.Equals(o.GroupSid, adminGroup, StringComparison.Ordinal))
                    || (o.GroupSid is null && createsAdmins == 1))))
            {
                if (op.MemberSid is null) continue;
                if (op.Kind is AccessGroupOpKind.AddMember) final.Add(op.MemberSid);
                else final.Remove(op.MemberSid);
            }
            if (final.Count == 0) return AccessPlan.Refuse("access_last_admin");
        }

        // The document's lines come before the group lines.
        var documentLines = AccessDiff.Compute(current, proposed,
            createsAdmins == 1 ? RpManagedGroups.Name(RpManagedGroupPurpose.Administrators, slovakNames) : null,
            ResolveDisplay);
        // ValidateGroupOps has already appended the group lines, so the document lines are
        // inserted in front of them.
        lines.InsertRange(0, documentLines);
        // With no document difference and no group line there is nothing to approve.
        if (lines.Count == 0) return AccessPlan.Refuse("change_empty");

        return new AccessPlan(null, ops, slovakNames, lines, null) { Document = proposed };
    }

    /// <summary>Validates a save's group operations and adds their lines.</summary>
    /// <returns>A refusal code, or null: at most one creation; every member SID well-formed, never a
    /// service SID, never broad, no duplicate (group, member) pair; a member op without a group only
    /// beside a creation, otherwise an RP-managed group; an added member resolves.</returns>
    private S? ValidateGroupOps(IReadOnlyList<AccessGroupOp> ops, bool slovakNames, List<PlannedLine> lines)
    {
        // These checks are repeated because PlanGroupOps calls this method without going through
        // Plan.
        if (ops.Count > MaxGroupOps || ops.Any(o => o is null))
            return "access_change_invalid"; // arrives as JSON; null entries arrive too
        var creates = ops.Where(o => o.Kind is AccessGroupOpKind.CreateAdminGroup or AccessGroupOpKind.CreateErpUsersGroup).ToList();
        if (creates.Count > 1) return "access_change_invalid";

        // The created group's name: an existing group of the same purpose keeps its own name.
        S? createName = null;
        S? createExisting = null;
        if (creates.Count == 1)
        {
            var purpose = creates[0].Kind is AccessGroupOpKind.CreateAdminGroup
                ? RpManagedGroupPurpose.Administrators : RpManagedGroupPurpose.ErpUsers;
            createExisting = _accounts.FindRpManagedGroup(purpose);
            // If a group of this purpose already exists, no creation line is shown, and member
            // lines use its own name and SID.
            createName = createExisting is not null ? _accounts.ResolveName(createExisting) ?? RpManagedGroups.Name(purpose, slovakNames)
                : RpManagedGroups.Name(purpose, slovakNames);
            if (createExisting is null)
                lines.Add(new PlannedLine(purpose == RpManagedGroupPurpose.Administrators ? "admin-group-create" : "other",
                    new ActionChange("access", "groups.create", null, createName,
                        SettingsText.Line(purpose == RpManagedGroupPurpose.Administrators ? "Line_AccessAdminGroupCreate" : "Line_AccessErpGroupCreate", createName), null)));
        }

        // The key includes the group, so adding and removing the same member of one group is
        // refused as a duplicate. A group-less op and one naming a group count as different pairs.
        var seen = new HashSet<(S? group, S member)>();
        foreach (var op in ops.Where(o => o.Kind is AccessGroupOpKind.AddMember or AccessGroupOpKind.RemoveMember))
        {
            var sid = op.MemberSid;
            if (sid is null || !IsSid(sid) || Array.Exists(ServiceSids, s => StringComparer.Ordinal.Equals(s, sid))
                || AccessPolicyStore.IsBroadSid(sid) || !seen.Add((op.GroupSid, sid)))
                return "access_change_invalid";

            S groupName;
            if (op.GroupSid is null)
            {
                // A member op without a group targets the group this save creates.
                if (creates.Count != 1) return "access_change_invalid";
                groupName = createName ?? string.Empty;
            }
            else
            {
                if (!_accounts.IsRpManagedGroup(op.GroupSid)) return "group_not_rp_managed";
                groupName = _accounts.ResolveName(op.GroupSid) ?? op.GroupSid;
            }

            // A removed member may be a deleted account; only an added one must resolve.
            if (op.Kind is AccessGroupOpKind.AddMember && _accounts.ResolveName(sid) is null)
                return "account_unresolvable";

            var memberName = ResolveDisplay(sid);
            bool adminTarget;
            if (op.GroupSid is not null)
            {
                var admins = _accounts.FindRpManagedGroup(RpManagedGroupPurpose.Administrators);
                adminTarget = admins is not null && string.Equals(admins, op.GroupSid, StringComparison.Ordinal);
            }
            else
                adminTarget = creates[0].Kind is AccessGroupOpKind.CreateAdminGroup;

            var isAdd = op.Kind is AccessGroupOpKind.AddMember;
            // Only additions to the administrators group get their own kind; every other member
            // change is "other".
            lines.Add(new PlannedLine(isAdd && adminTarget ? "admin-member-add" : "other",
                new ActionChange("access", "groups[" + (op.GroupSid ?? createExisting ?? "new") + "].members",
                    isAdd ? null : sid, isAdd ? sid : null,
                    SettingsText.Line(isAdd ? "Line_AccessMemberAdded" : "Line_AccessMemberRemoved", groupName, memberName), null)));
        }
        return null;
    }

    private static bool IsSid(S value)
        => Regex.IsMatch(value, "^S-1-[0-9]{1,13}(-[0-9]{1,10}){1,15}\\z", RegexOptions.CultureInvariant);

    private AccountName Resolve(S sid)
        => new(sid, _accounts.ResolveName(sid), _accounts.IsGroup(sid));

    private S ResolveDisplay(S sid)
        => _accounts.ResolveName(sid) ?? sid;

    // The administrators group's view: its members are listed only for an RP-managed group whose
    // membership can be read.
    private AccessGroupView? AdminGroupView(S? groupSid)
    {
        if (groupSid is null) return null;
        var managed = _accounts.IsRpManagedGroup(groupSid);
        return new AccessGroupView(
            groupSid,
            _accounts.ResolveName(groupSid),
            managed,
            !managed || _accounts.MembersOf(groupSid) is not { } members ? null : members.Select(Resolve).ToList());
    }

    /// <summary>Every SID the document names: the administrators group and each company's viewers,
    /// managers and outbound owners.</summary>
    private static IEnumerable<S> SidsOf(RpAccessV1 document)
    {
        if (document.AdminGroupSid is { } groupSid) yield return groupSid;
        foreach (var company in document.Companies ?? [])
        {
            foreach (var sid in (company.Viewers ?? []).Concat(company.Managers ?? []).Concat(company.OutboundOwners ?? []))
                yield return sid;
        }
    }

    internal sealed record PlannedLine(S Kind, ActionChange Change);

    internal sealed record AccessPlan(
        (byte[] bytes, RpAccessV1 document)? Restore,
        IReadOnlyList<AccessGroupOp> Ops,
        bool SlovakNames,
        IReadOnlyList<PlannedLine> Lines,
        S? Refusal)
    {
        public RpAccessV1? Document { get; init; }

        public static AccessPlan Refuse(S code)
            => new(null, Array.Empty<AccessGroupOp>(), true, Array.Empty<PlannedLine>(), code);
    }

    /// <summary>
    /// One save's planned work as a proposed action: its changes are the plan's lines; applying it
    /// executes the group operations and writes the access file.
    /// </summary>
    private sealed class AccessAction : IProposedAction
    {
        private readonly AccessChangeService _owner;
        private readonly AccessPlan _plan;
        private readonly AccessFileRead _basis;

        public AccessAction(AccessChangeService owner, ProposalKind kind, AccessPlan plan, AccessFileRead basis)
        {
            _owner = owner; _plan = plan; _basis = basis;
            Kind = kind;
            Changes = [.. _plan.Lines.Select(l => l.Change)];
        }

        public ProposalKind Kind { get; }
        public IReadOnlyList<ActionChange> Changes { get; }

        /// <summary>
        /// Runs again when the proposal is approved. A file changed between proposal and approval
        /// refuses with the same conflict code as ProposeAsync.
        /// </summary>
        public async Task<S?> PrecheckAsync(CancellationToken cancellationToken)
            => string.Equals((await _owner._store.ReadFileAsync(cancellationToken).ConfigureAwait(false)).Fingerprint, _basis.Fingerprint, StringComparison.Ordinal)
                ? null
                : "access_change_conflict";

        public async Task<S?> ApplyAsync(ChangeActor actor, CancellationToken cancellationToken)
        {
            // A restore writes the last-good bytes; every other kind writes the proposed document.
            byte[] bytes;
            if (_plan.Restore is { } restored)
            {
                bytes = restored.bytes;
            }
            else
            {
                // Group operations run before any file is written. On a refusal the file stays
                // untouched, but groups or memberships changed before the failing step remain.
                var (executed, groupError) = _owner.ExecuteGroupOps(_plan.Ops, _plan.SlovakNames);
                if (groupError is not null) return groupError;
                var document = _plan.Document!;
                // The document names the administrators group the apply created.
                if (executed.TryGetValue(RpManagedGroupPurpose.Administrators, out var resolvedGroup))
                    document = document with { AdminGroupSid = resolvedGroup };
                bytes = AccessJson.Serialize(document);
                // The document is parsed again after the group SID was substituted, since that SID
                // was not known when the plan was validated.
                if (AccessPolicyStore.Parse(bytes).IsInvalid) return "access_change_invalid";
            }

            // The copy of the file this proposal was based on is saved as last-good before the new
            // bytes go in, so a failed or damaged write below still leaves the previous usable
            // document to restore from.
            if (_basis.Usable && _basis.Bytes is { } previous)
                await _owner.WriteAtomicAsync(_owner._store.LastGoodPath, previous, cancellationToken).ConfigureAwait(false);

            await _owner.WriteAtomicAsync(_owner._store.FilePath, bytes, cancellationToken).ConfigureAwait(false);
            _owner._store.Invalidate();

            // The new bytes also become last-good. If this copy fails, the previous copy written
            // above stays, and the apply still succeeds because the access file itself is already
            // in place.
            try { await _owner.WriteAtomicAsync(_owner._store.LastGoodPath, bytes, cancellationToken).ConfigureAwait(false); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best-effort */ }
            return null;
        }
    }
}
