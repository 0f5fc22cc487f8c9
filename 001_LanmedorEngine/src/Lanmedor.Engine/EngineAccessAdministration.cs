/*
 * Implements the engine's access administration contract by turning each request into either a
 * read-only view or a proposal handed to the settings change service. The views cover admin
 * contacts, policy, local accounts and the folder rights check. Folder rights repairs, lease
 * takeovers and autostart toggles are wrapped in private IProposedAction classes. Their
 * PrecheckAsync repeats the premise checks at apply time, and their ApplyAsync returns null on
 * success or a refusal code. Folder repairs rest on ACL fingerprints: the check hands them out,
 * and both the proposal and its precheck compare them against fresh DACL reads of the same judged
 * folder list. Refusals come back as result codes, not exceptions.
 */
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.FileContract;
using Lanmedor.Ipc;
using Lanmedor.Settings;

namespace Lanmedor.Engine;

/// <summary>
/// Engine composition of the typed access contract: account directories and the confirmed policy change go
/// to settings and the access service, the lease checks go to the live worker set, and every toggle
/// (autostart) is a proposal applied through the shared settings-change gate. Nothing here opens a second
/// gate — the host's authorize → precheck → apply → read-back contract is exactly the one the Tray client
/// already uses.
/// </summary>
internal sealed class EngineAccessAdministration : IAccessAdministration
{
    /// <summary>
    /// Shown in the check's plan listing when the request names no erp users group SID, so a plan
    /// can be listed before any group exists.
    /// </summary>
    internal const string ErpUsersPlaceholder = "<ERP users group>";

    /// <summary>
    /// Access-mask bits that an allow entry must overlap to count as broad write access in Inspect.
    /// A single shared bit is enough, because the test is a nonzero AND, not a full match.
    /// </summary>
    private const uint BroadWriteMask = 0x500D0156;

    private readonly AccessChangeService _access;
    private readonly SettingsChangeService _settings;
    private readonly IRpFileSystem _fs;
    /// <summary>
    /// Optional; when null, every DACL read yields null, so Inspect reports the folder as
    /// unreadable and fingerprints are taken from a null DACL.
    /// </summary>
    private readonly IFolderAclReader? _aclReader;
    private readonly IFolderAclWriter _aclWriter;
    /// <summary>
    /// Optional; when null, LocationOf treats every drive-letter root as local.
    /// </summary>
    private readonly IRootDriveProbe? _drives;
    private readonly IMachineAutostart _autostart;
    /// <summary>
    /// A factory rather than a stored set, so each lease request sees whatever worker set is
    /// current; it may return null.
    /// </summary>
    private readonly Func<WorkerSet?> _workers;
    private readonly bool _multiSession;
    /// <summary>
    /// Caller-supplied and writer-standing protected folders combined, consulted by IsProtected.
    /// </summary>
    private readonly IReadOnlyList<string> _protectedFolders;

    /// <param name="protectedFolders">
    /// Agent-side protected folders, added in front of the writer's standing list — so the check and the
    /// run agree on which roots refuse a repair.
    /// </param>
    public EngineAccessAdministration(
        AccessChangeService access,
        SettingsChangeService settings,
        IRpFileSystem fileSystem,
        IFolderAclReader? aclReader,
        IFolderAclWriter aclWriter,
        IRootDriveProbe? drives,
        IMachineAutostart autostart,
        Func<WorkerSet?> workers,
        bool multiSession,
        IReadOnlyList<string> protectedFolders)
    {
        // aclReader and drives are not checked here because both are nullable and handled as
        // absent later.
        ArgumentNullException.ThrowIfNull(access);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(aclWriter);
        ArgumentNullException.ThrowIfNull(autostart);
        ArgumentNullException.ThrowIfNull(workers);
        _access = access;
        _settings = settings;
        _fs = fileSystem;
        _aclReader = aclReader;
        _aclWriter = aclWriter;
        _drives = drives;
        _autostart = autostart;
        _workers = workers;
        _multiSession = multiSession;
        ArgumentNullException.ThrowIfNull(protectedFolders);
        // The caller's folders come first, then the writer's. The elements are copied at
        // construction, so later changes to either source are not seen.
        _protectedFolders = [.. protectedFolders, .. aclWriter.ProtectedFolders];
    }

    /// <summary>Whether <paramref name="root"/> is itself a protected target (the standing rule both paths key on).</summary>
    internal bool IsProtected(string root) => ErpAclPlan.IsProtectedRoot(root, _protectedFolders);

    public async Task<GetAdminContactsResult> GetAdminContactsAsync(CancellationToken cancellationToken)
    {
        // A pass-through mapping of the access service's view; no checks are added here.
        AdminContactsView view = await _access.GetAdminContactsAsync(cancellationToken).ConfigureAwait(false);
        return new GetAdminContactsResult(view.AdminNames, view.NamesAreGroup, view.Contact);
    }

    public async Task<GetAccessPolicyResult> GetAccessPolicyAsync(CancellationToken cancellationToken)
    {
        AccessPolicyView snapshot = await _access.GetPolicyAsync(cancellationToken).ConfigureAwait(false);
        // The policy snapshot is joined with the live autostart state and the multi-session flag
        // fixed at construction.
        return new GetAccessPolicyResult(snapshot, _autostart.IsEnabled, _multiSession);
    }

    /// <summary>
    /// Synchronous directory reads wrapped in a completed task; the token is not consulted.
    /// </summary>
    public Task<ListLocalAccountsResult> ListLocalAccountsAsync(CancellationToken cancellationToken)
        => Task.FromResult(new ListLocalAccountsResult(
            _access.Accounts.List(), _access.Accounts.IsDomainJoined, _access.Accounts.ComputerAccountName));

    public async Task<ProposeChangeResult> ProposeAccessChangeAsync(
        ProposeAccessChangeRequest request, ChangeActor proposer, CancellationToken cancellationToken)
    {
        // Document and base fingerprint are required, and a null or empty fingerprint throws
        // instead of refusing. Group ops and SlovakNames pass through untouched.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Document);
        ArgumentException.ThrowIfNullOrEmpty(request.BaseFingerprint);
        ProposeResult result = await _access.ProposeAsync(
            request.Document, request.BaseFingerprint, request.GroupOps, request.SlovakNames,
            proposer, cancellationToken).ConfigureAwait(false);
        return new ProposeChangeResult(result.Proposal, result.RefusalCode, result.Errors);
    }

    public async Task<ProposeAdminBootstrapResult> ProposeAdminBootstrapAsync(
        ProposeAdminBootstrapRequest request, string callerSid, ChangeActor proposer, CancellationToken cancellationToken)
    {
        // callerSid is forwarded without a null check. The returned names list travels next to the
        // proposal or refusal.
        ArgumentNullException.ThrowIfNull(request);
        (ProposeResult result, IReadOnlyList<string> names) = await _access.ProposeBootstrapAsync(
            request.Mode, callerSid, request.SlovakNames, proposer, cancellationToken).ConfigureAwait(false);
        return new ProposeAdminBootstrapResult(result.Proposal, result.RefusalCode, names);
    }

    public Task<CheckFolderRightsResult> CheckFolderRightsAsync(
        CheckFolderRightsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Settings are read once, so the root and the companies come from the same snapshot.
        RpSettingsV1 settings = _settings.Current;
        string? root = settings.Root;
        if (root is null)
        {
            // No root yet — there is nothing to check.
            return Task.FromResult(new CheckFolderRightsResult(
                FolderLocation.None, null, null, [], []));
        }

        // Only existing folders are listed. Each carries its broad writers and a fingerprint,
        // which the caller later sends back with a repair proposal.
        FolderLocation location = LocationOf(root);
        List<FolderRightsFolder> folders = JudgedFolders(settings, root).Select(Inspect).ToList();
        string? domain = _access.Accounts.ComputerAccountName;
        // A given SID is shown by its resolved name. When it does not resolve, it is shown with a
        // "*" prefix, so an unresolvable SID X appears as "*X". Without a SID the placeholder is
        // used.
        string erpName = request.ErpUsersGroupSid is not null
            ? _access.Accounts.ResolveName(request.ErpUsersGroupSid) ?? "*" + request.ErpUsersGroupSid
            : ErpUsersPlaceholder;
        // The computer account is an extra grantee only for non-local roots with a known name;
        // local roots get an empty list. A non-UNC root has no share, so an empty string is
        // passed. The plan is only listed here, never applied.
        IReadOnlyList<ErpAclStep> plan = ErpAclPlan.Create(root, erpName,
            location != FolderLocation.Local && domain is not null ? [domain!] : [],
            "BUILTIN\\Administrators",
            ShareOf(root) ?? string.Empty);
        return Task.FromResult(new CheckFolderRightsResult(
            location,
            root,
            domain,
            folders,
            ErpAclPlan.PlanListing(plan)));
    }

    public async Task<ProposeChangeResult> ProposeFolderRightsFixAsync(
        ProposeFolderRightsFixRequest request, ChangeActor proposer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Fingerprints);
        RpSettingsV1 settings = _settings.Current;
        string? root = settings.Root;
        // These three refusals mirror FolderRightsAction.PrecheckAsync, so the same conditions are
        // checked at proposal and again at apply.
        if (root is null)
            return Refused("root_not_configured");
        if (LocationOf(root) != FolderLocation.Local)
            return Refused("folder_fix_remote");
        if (IsProtected(root))
            return Refused("folder_fix_protected");

        // Which erp_users identity the repair grants: either the picked existing group or the one group
        // created by exactly one create op.
        IReadOnlyList<AccessGroupOp> ops = request.GroupOps ?? [];
        int createCount = ops.Count(o => o?.Kind == AccessGroupOpKind.CreateErpUsersGroup);
        // The group must come from exactly one source. Picked SID with one create op: false ==
        // false, refused. No SID and no create op: true == true, refused. Two create ops: refused
        // by the count. Null entries in ops are skipped by the count.
        if ((request.ErpUsersGroupSid is null) == (createCount == 0) || createCount > 1)
            return Refused("access_change_invalid");
        string erpName;
        if (request.ErpUsersGroupSid is { } picked)
        {
            // A picked SID that is broad under either rule is refused, so the repair never grants
            // to such a group.
            if (AccessPolicyStore.IsBroadSid(picked) || ErpAclPlan.IsBroadWriteSid(picked))
                return Refused("access_change_invalid");
            string? name = _access.Accounts.ResolveName(picked);
            if (name is null)
                return Refused("account_unresolvable");
            erpName = name;
        }
        else
        {
            // With a create op, an already managed erp users group supplies the display name if it
            // exists and resolves. Otherwise the managed name for the SlovakNames choice is used.
            string? existing = _access.Accounts.FindRpManagedGroup(RpManagedGroupPurpose.ErpUsers);
            erpName = existing is not null
                ? _access.Accounts.ResolveName(existing) ?? RpManagedGroups.Name(RpManagedGroupPurpose.ErpUsers, request.SlovakNames)
                : RpManagedGroups.Name(RpManagedGroupPurpose.ErpUsers, request.SlovakNames);
        }

        (IReadOnlyList<ActionChange> groupChanges, string? groupRefusal) = _access.PlanGroupOps(ops, request.SlovakNames);
        // Group ops are only planned here, not executed. Their change lines head the proposal, and
        // a planning refusal stops it.
        if (groupRefusal is not null)
            return Refused(groupRefusal);

        // ToDictionary throws on duplicate paths, so a request naming one folder twice fails with
        // an exception, not a refusal. Keys compare ordinally, so paths must match the check's
        // output exactly.
        Dictionary<string, string> expected = request.Fingerprints.ToDictionary(
            f => f.Path, f => f.Fingerprint, StringComparer.Ordinal);
        // Every existing judged folder needs a recorded fingerprint equal to a fresh read; extra
        // recorded paths are ignored. This catches ACL edits made between the check and this
        // proposal.
        if (!FingerprintsMatch(settings, root, expected))
            return Refused("access_change_conflict");

        var changes = new List<ActionChange>(groupChanges);
        // The trimmed root and workPath are compared ordinally with each target directory to
        // choose the summary line. For example, "D:\data\" becomes "D:\data", and workPath becomes
        // "D:\data\OUTBOUND\.rp-work".
        string normalizedRoot = root.TrimEnd('\\', '/');
        string workPath = Path.Join(normalizedRoot, "OUTBOUND", ".rp-work");
        // A group that is still to be created has no SID yet, so a fixed fallback SID is passed.
        // Only the target directories are used here; ApplyAsync rebuilds the targets with the real
        // SID.
        string ownerSid = request.ErpUsersGroupSid ?? "S-1-5-18";
        foreach (string target in ErpAclPlan.LocalTargets(root, ownerSid).Select(t => t.Directory))
        {
            SummaryLine line = string.Equals(target, normalizedRoot, StringComparison.Ordinal)
                ? SettingsText.ActionLine("Line_RightsRoot", target, erpName)
                : string.Equals(target, workPath, StringComparison.Ordinal)
                    ? SettingsText.ActionLine("Line_RightsWork", target)
                    : SettingsText.ActionLine("Line_RightsMaster", target, erpName);
            // The before value is the fingerprint the caller recorded for this folder, or null
            // when none was recorded, for example for a folder that does not exist yet. The after
            // value is the literal "plan".
            changes.Add(new ActionChange("rights", target, expected.GetValueOrDefault(target), "plan", line));
        }

        // The action keeps the expected fingerprints so the gate's precheck can repeat the
        // comparison right before applying.
        var action = new FolderRightsAction(this, root, request.ErpUsersGroupSid, ops, request.SlovakNames,
            expected, changes);
        ProposeResult outcome = _settings.ProposeAction(action, proposer);
        return new ProposeChangeResult(outcome.Proposal, outcome.RefusalCode, outcome.Errors);
    }

    public Task<ProposeChangeResult> ProposeLeaseTakeoverAsync(
        ProposeLeaseTakeoverRequest request, ChangeActor proposer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The caller must assert that the other server is stopped; without that flag nothing is
        // inspected.
        if (!request.OtherServerStopped)
            return Task.FromResult(Refused("access_change_invalid"));
        // A missing worker set, a missing lease and a lease not owned elsewhere all give the same
        // refusal.
        RootOwnerLease? lease = _workers()?.Lease;
        if (lease is null || lease.State != RootOwnership.OwnedElsewhere)
            return Task.FromResult(Refused("lease_not_foreign"));
        RootOwnerObservation? observation = lease.Observe();
        if (observation is null)
            return Task.FromResult(Refused("lease_not_foreign"));
        // The proposal goes ahead only for an inactive owner whose takeover is possible. The
        // observed token is captured so the apply step acts on that same owner state.
        if (observation.Active || !observation.TakeoverPossible)
            return Task.FromResult(Refused("lease_owner_alive"));

        // Root and host only feed the summary line. A missing root shows as empty and an unknown
        // host as "?".
        string root = _settings.Current.Root ?? string.Empty;
        SummaryLine line = SettingsText.ActionLine("Line_LeaseTakeover", root, observation.Host ?? "?");
        IReadOnlyList<ActionChange> changes =
        [
            new ActionChange("lease", ".rp-owner.json", observation.Host, "this-installation", line),
        ];
        var action = new LeaseAction(lease, observation.Token, changes);
        ProposeResult outcome = _settings.ProposeAction(action, proposer);
        return Task.FromResult(new ProposeChangeResult(outcome.Proposal, outcome.RefusalCode, outcome.Errors));
    }

    public Task<ProposeChangeResult> ProposeMachineAutostartAsync(
        ProposeMachineAutostartRequest request, ChangeActor proposer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Asking for the current state is refused. AutostartAction.PrecheckAsync repeats this
        // comparison at apply time.
        if (_autostart.IsEnabled == request.Enabled)
            return Task.FromResult(Refused("change_empty"));   // an effect this toggle would not produce
        const string runValue = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\WELVIVEL.ResidentAgent.Tray";
        SummaryLine line = SettingsText.ActionLine(
            request.Enabled ? "Line_AutostartOn" : "Line_AutostartOff");
        // Before and after values are rendered through Wire as "on" or "off".
        var change = new ActionChange("autostart", runValue, Wire(_autostart.IsEnabled), Wire(request.Enabled), line);
        var action = new AutostartAction(_autostart, request.Enabled, change);
        ProposeResult outcome = _settings.ProposeAction(action, proposer);
        return Task.FromResult(new ProposeChangeResult(outcome.Proposal, outcome.RefusalCode, outcome.Errors));
    }

    public Task<ProposeChangeResult> ProposeApplyPendingRootAsync(ChangeActor proposer, CancellationToken cancellationToken)
    {
        // Pure delegation; pending-root handling lives in the settings service.
        ProposeResult outcome = _settings.ProposeApplyPendingRoot(proposer);
        return Task.FromResult(new ProposeChangeResult(outcome.Proposal, outcome.RefusalCode, outcome.Errors));
    }

    /// <summary>
    /// What the engine DETECTS about the folder's location (<see cref="FolderLocation"/>). Hint-check only;
    /// never the lease, never a write decision.
    /// </summary>
    internal FolderLocation LocationOf(string root)
    {
        // UNC roots in either slash style are remote without probing any drive.
        if (root.StartsWith(@"\\", StringComparison.Ordinal) || root.StartsWith("//", StringComparison.Ordinal))
            return FolderLocation.Remote;
        // Only a letter followed by a colon is probed. "E:\data" asks the probe about 'E', and any
        // kind other than Local yields Mapped. Without a probe, and for any other shape such as a
        // relative path, the root counts as local.
        if (root.Length >= 2 && char.IsAsciiLetter(root[0]) && root[1] == ':')
        {
            if (_drives is not null)
            {
                return _drives.Classify(char.ToUpperInvariant(root[0])) != RootDriveKind.Local
                    ? FolderLocation.Mapped   // removable / network mapping
                    : FolderLocation.Local;
            }
        }
        return FolderLocation.Local;
    }

    /// <summary>The SMB share name a UNC root names (<c>\\HOST\SHARE\...</c>), or null for a local root.</summary>
    internal static string? ShareOf(string root)
    {
        // Slashes are normalized first, so //host/share/x and \\host\share\x both yield "share".
        // Empty segments are dropped, so a bare \\host gives null.
        string forward = root.Replace('/', '\\');
        if (!forward.StartsWith(@"\\", StringComparison.Ordinal))
            return null;
        string[] parts = forward[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[1] : null;
    }

    private IEnumerable<string> JudgedFolders(RpSettingsV1 settings, string root)
    {
        // The order is root, master folders, one OUTBOUND folder per distinct module, one per
        // distinct module and Dic pair, then the work folder. Inspect and FingerprintsMatch share
        // this list, so the check and the repair judge the same folders.
        var folders = new List<string> { root };
        folders.AddRange(ErpAclPlan.MasterFolders.Select(m => Path.Join(root, m)));
        var branches = settings.Companies.SelectMany(c => c.Branches).ToList();
        folders.AddRange(branches.Select(b => b.Module.ToString()).Distinct(StringComparer.Ordinal)
            .Select(m => Path.Join(root, "OUTBOUND", m)));
        folders.AddRange(branches.Select(b => Path.Join(root, "OUTBOUND", b.Module.ToString(), b.Dic)).Distinct(StringComparer.Ordinal));
        // OUTBOUND/.rp-work: the server's transit folder, judged like the others.
        folders.Add(Path.Join(root, "OUTBOUND", ".rp-work"));
        // The Where is deferred, so existence is re-evaluated each time a caller enumerates the
        // result.
        return folders.Where(DirectoryExists);
    }

    private bool DirectoryExists(string path)
    {
        // IO and access errors count as missing, which drops the folder from judgement instead of
        // failing the whole check. Other exceptions propagate.
        try { return _fs.DirectoryExists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private FolderRightsFolder Inspect(string folder)
    {
        // A null DACL, from no reader or an unreadable folder, gives an empty broad list and a
        // false readable flag.
        IReadOnlyList<FolderAce>? aces = _aclReader?.ReadDacl(folder);
        // Only allow entries for broad write SIDs whose mask shares a bit with BroadWriteMask
        // count. Each SID appears once, shown by its resolved name or as the raw SID when it does
        // not resolve.
        List<string> broad = (aces ?? [])
            .Where(a => a.Allow && ErpAclPlan.IsBroadWriteSid(a.Sid) && (a.AccessMask & BroadWriteMask) != 0)
            .Select(a => a.Sid)
            .Distinct(StringComparer.Ordinal)
            .Select(sid => _access.Accounts.ResolveName(sid) ?? sid)
            .ToList();
        return new FolderRightsFolder(folder, aces is not null, broad, FolderAclFingerprint.Of(aces));
    }

    private bool FingerprintsMatch(RpSettingsV1 settings, string root, Dictionary<string, string> expected)
    {
        foreach (string folder in JudgedFolders(settings, root))
        {
            // The recorded value must exist and match ordinally. A folder that appeared after the
            // check has no recorded entry and fails the match.
            string actual = FolderAclFingerprint.Of(_aclReader?.ReadDacl(folder));
            if (!expected.TryGetValue(folder, out string? recorded) || !string.Equals(recorded, actual, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A refusal carries only the code, with no proposal and no errors.
    /// </summary>
    private static ProposeChangeResult Refused(string code) => new(null, code, []);

    /// <summary>
    /// Null maps to null, so an unknown state stays absent instead of being rendered as "off".
    /// </summary>
    private static string? Wire(bool? enabled) => enabled is null ? null : enabled.Value ? "on" : "off";

    /// <summary>One repair as a proposed action: re-check the premises at apply, then group ensure →
    /// folder grant → the read-back verdict.</summary>
    private sealed class FolderRightsAction : IProposedAction
    {
        private readonly EngineAccessAdministration _owner;
        private readonly string _root;
        /// <summary>The chosen existing group, or null to use the group the ops create.</summary>
        private readonly string? _groupSid;
        private readonly IReadOnlyList<AccessGroupOp> _ops;
        private readonly bool _slovakNames;
        /// <summary>
        /// Expected fingerprints keyed by folder path, compared again at precheck.
        /// </summary>
        private readonly Dictionary<string, string> _fingerprints;

        public FolderRightsAction(
            EngineAccessAdministration owner, string root,
            string? groupSid, IReadOnlyList<AccessGroupOp> ops, bool slovakNames,
            Dictionary<string, string> fingerprints, IReadOnlyList<ActionChange> changes)
        {
            _owner = owner;
            _root = root;
            _groupSid = groupSid;
            _ops = ops;
            _slovakNames = slovakNames;
            _fingerprints = fingerprints;
            Changes = changes;
        }

        public ProposalKind Kind => ProposalKind.RightsPlan;
        public IReadOnlyList<ActionChange> Changes { get; }

        public Task<string?> PrecheckAsync(CancellationToken cancellationToken)
        {
            RpSettingsV1 settings = _owner._settings.Current;
            // The root must be unchanged since the proposal; a different root would make the
            // recorded fingerprints and targets meaningless.
            if (!string.Equals(settings.Root, _root, StringComparison.Ordinal))
                return Task.FromResult<string?>("access_change_conflict");
            if (_owner.LocationOf(_root) != FolderLocation.Local)
                return Task.FromResult<string?>("folder_fix_remote");
            if (_owner.IsProtected(_root))
                return Task.FromResult<string?>("folder_fix_protected");
            return Task.FromResult<string?>(_owner.FingerprintsMatch(settings, _root, _fingerprints) ? null : "access_change_conflict");
        }

        /// <summary>
        /// Groups are ensured first because the grant needs the erp users SID. Each folder is then
        /// created and granted, and only then read back.
        /// </summary>
        public Task<string?> ApplyAsync(ChangeActor actor, CancellationToken cancellationToken)
        {
            (IReadOnlyDictionary<RpManagedGroupPurpose, string> ensured, string? groupRefusal) =
                _owner._access.ExecuteGroupOps(_ops, _slovakNames);
            if (groupRefusal is not null)
                return Task.FromResult<string?>(groupRefusal);

            // The picked group or the freshly created erp_users group.
            string? erpUsersSid = _groupSid
                ?? ensured.GetValueOrDefault(RpManagedGroupPurpose.ErpUsers);
            // When no group was picked and the ensure result has no erp users entry, nothing is
            // granted.
            if (erpUsersSid is null)
                return Task.FromResult<string?>("local_group_failed");

            // Unlike the proposal, the targets here are built with the real group SID.
            IReadOnlyList<FolderAclTarget> plan = ErpAclPlan.LocalTargets(_root, erpUsersSid);
            foreach (FolderAclTarget target in plan)
            {
                // A target folder may not exist yet on a fresh root — create it.
                try { _owner._fs.CreateDirectory(target.Directory); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A folder that cannot be created stops the run with the read-back code.
                    // Folders already granted are not reverted here.
                    return Task.FromResult<string?>("folder_fix_readback_mismatch");
                }
                // Writer outcomes map to refusal codes, and the first non-success ends the loop
                // with later targets untouched. An outcome outside these four cases falls through
                // and the loop continues.
                switch (_owner._aclWriter.Apply(target))
                {
                    case FolderAclWriteOutcome.Succeeded:
                        break;
                    case FolderAclWriteOutcome.Unsupported:
                        return Task.FromResult<string?>("folder_fix_remote");
                    case FolderAclWriteOutcome.CloudControlled:
                        return Task.FromResult<string?>("folder_fix_protected");
                    case FolderAclWriteOutcome.Failed:
                        return Task.FromResult<string?>("folder_fix_readback_mismatch");
                }
            }

            // The strict read-back — every repaired folder, after it.
            bool verified = plan.All(t => ErpAclPlan.VerifyReadBack(t, _owner._aclReader?.ReadDacl(t.Directory)));
            // Every target's DACL is re-read after all writes. With no reader, VerifyReadBack
            // receives null.
            return Task.FromResult<string?>(verified ? null : "folder_fix_readback_mismatch");
        }
    }

    /// <summary>Takeover of a silent foreign lease, re-checked at apply.</summary>
    private sealed class LeaseAction : IProposedAction
    {
        private readonly RootOwnerLease _lease;
        /// <summary>
        /// The token observed at proposal; both the precheck and the takeover key on it.
        /// </summary>
        private readonly string _token;

        public LeaseAction(RootOwnerLease lease, string token, IReadOnlyList<ActionChange> changes)
        {
            _lease = lease;
            _token = token;
            Changes = changes;
        }

        public ProposalKind Kind => ProposalKind.LeaseTakeover;
        public IReadOnlyList<ActionChange> Changes { get; }

        public Task<string?> PrecheckAsync(CancellationToken cancellationToken)
        {
            // The lease is observed again: it must still be inactive, takeover-possible and carry
            // the same token. Otherwise the owner is treated as alive.
            RootOwnerObservation? observation = _lease.Observe();
            bool same = observation is not null && !observation.Active && observation.TakeoverPossible
                && string.Equals(observation.Token, _token, StringComparison.Ordinal);
            return Task.FromResult<string?>(same ? null : "lease_owner_alive");
        }

        /// <summary>
        /// The lease's takeover result is returned as the gate's outcome, where null means success.
        /// </summary>
        public async Task<string?> ApplyAsync(ChangeActor actor, CancellationToken cancellationToken)
            => await _lease.TakeOverForeignAsync(_token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The per-machine resident-agent autostart flip.</summary>
    private sealed class AutostartAction : IProposedAction
    {
        private readonly IMachineAutostart _autostart;
        private readonly bool _enabled;

        public AutostartAction(IMachineAutostart autostart, bool enabled, ActionChange change)
        {
            _autostart = autostart;
            _enabled = enabled;
            Changes = [change];
        }

        public ProposalKind Kind => ProposalKind.MachineAutostart;
        public IReadOnlyList<ActionChange> Changes { get; }

        /// <summary>
        /// Refuses when the state already matches, for example after autostart was changed in the
        /// meantime.
        /// </summary>
        public Task<string?> PrecheckAsync(CancellationToken cancellationToken)
            => Task.FromResult<string?>(_autostart.IsEnabled == _enabled ? "change_empty" : null);

        /// <summary>
        /// A failed write returns a code instead of throwing.
        /// </summary>
        public Task<string?> ApplyAsync(ChangeActor actor, CancellationToken cancellationToken)
            => Task.FromResult<string?>(_autostart.TrySet(_enabled) ? null : "autostart_write_failed");
    }
}
