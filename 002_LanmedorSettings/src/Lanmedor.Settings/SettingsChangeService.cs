using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;

namespace Lanmedor.Settings;

/// <summary>
/// The settings change operation: propose, confirm and cancel.
/// </summary>
/// <remarks>
/// <para>A document proposal computes the diff between the committed document and the proposed one,
/// validates the entire proposed document, carries the per-company key operations, and does not
/// apply. Its confirm requires the same actor and the exact returned summary hash, commits within ten
/// minutes, and appends audit rows (user SID and company id). Breaker resets, bound actions and the
/// pending-root apply are separate proposal kinds with their own confirms.</para>
/// </remarks>
public sealed class SettingsChangeService : IDisposable
{
    /// <summary>
    /// How long a proposal stays open, and how long after expiry its id stays refusable as
    /// <c>change_already_used</c>.
    /// </summary>
    public static readonly TimeSpan ProposalLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Caps on proposals open at once. The installation cap is 16 and each caller may hold 4; see
    /// Open for who gives way.
    /// </summary>
    public const int MaxOpenProposals = 16;
    public const int MaxOpenProposalsPerCaller = 4;

    /// <summary>
    /// An apply proposal with no pending root to apply: the propose, or its confirm, is refused.
    /// </summary>
    public const string PendingRootNone = "pending_root_none";

    private readonly SettingsStore _store;
    private readonly ChangeLog _log;
    private readonly ISecretStore _secrets;
    private readonly TimeProvider _time;
    private readonly Func<string, CancellationToken, Task<string?>>? _breakerReset;
    private readonly IRootDriveProbe? _rootDrives;

    /// <summary>
    /// _gate guards _open and _used and is held only for synchronous bookkeeping.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// _apply serializes every confirm and the direct pending-root apply. It is a semaphore because
    /// the apply awaits while holding it.
    /// </summary>
    private readonly SemaphoreSlim _apply = new(1, 1);
    private readonly Dictionary<string, Proposal> _open = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _used = new(StringComparer.Ordinal);

    private RpSettingsV1 _current;

    /// <param name="breakerReset">
    /// Performs the breaker reset the confirm executes under the apply lock, returning a wire error
    /// code or <see langword="null"/> on success. <see langword="null"/> refuses breaker resets with
    /// <c>change_action_unavailable</c>.
    /// </param>
    /// <param name="rootDrives">
    /// Probes whether a root is on a drive the service may index. <see langword="null"/> keeps the
    /// drive check inactive.
    /// </param>
    public SettingsChangeService(
        RpSettingsV1 current,
        SettingsStore store,
        ChangeLog log,
        ISecretStore secrets,
        TimeProvider time,
        Func<string, CancellationToken, Task<string?>>? breakerReset = null,
        IRootDriveProbe? rootDrives = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(time);
        _current = current;
        _store = store;
        _log = log;
        _secrets = secrets;
        _time = time;
        _breakerReset = breakerReset;
        _rootDrives = rootDrives;
    }

    /// <summary>
    /// <c>RoutingChanged</c>: the effective routing changed. Raised after <see cref="Applied"/>,
    /// outside the apply lock, only when <see cref="SettingsDiff.RoutingDiffers"/> holds — so every
    /// non-routing confirm raises nothing.
    /// </summary>
    public event EventHandler<RoutingChangedEventArgs>? RoutingChanged;

    /// <summary>
    /// <c>SettingsApplied(previous, current, changedCompanies, removedCompanies)</c>: raised after the
    /// new settings are committed and the apply lock is released. The changed companies are those
    /// whose key was saved; the removed ones are those whose key was removed or whose block went away.
    /// </summary>
    public event EventHandler<SettingsAppliedEventArgs>? Applied;

    /// <summary>
    /// Reads take no lock, and a commit publishes the new document with a volatile write.
    /// </summary>
    public RpSettingsV1 Current => Volatile.Read(ref _current);

    /// <summary>
    /// Proposes a change: diff, validate the entire proposed settings document, open a proposal the
    /// caller confirms within ten minutes. No setting is applied.
    /// </summary>
    /// <remarks>
    /// The proposed document must continue the committed revision; while a root is served it may not
    /// change the root. A new key with no server origin to bind it to refuses as
    /// <c>key_server_unset</c>.
    /// </remarks>
    public ProposeResult Propose(
        SettingsChangeRequest request,
        ChangeActor proposer) => Propose(request, proposer, null);

    public ProposeResult Propose(
        SettingsChangeRequest request,
        ChangeActor proposer,
        string? scopeCompanyId)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateActor(proposer);
        ArgumentNullException.ThrowIfNull(request.Proposed);
        ArgumentNullException.ThrowIfNull(request.KeyChanges);

        var current = Current;
        var proposed = request.Proposed;
        var keyChanges = request.KeyChanges;

        // The proposed document must carry the committed revision unchanged; the confirm commits
        // it as that revision plus one.
        if (proposed.SettingsVersion != current.SettingsVersion)
            return ProposeResult.Refused("change_stale");
        // A served root cannot change while the service is running.
        if (current.Root is not null
            && !string.Equals(current.Root, proposed.Root, StringComparison.Ordinal))
        {
            return ProposeResult.Refused("root_change_while_running", null);
        }

        var errors = SettingsValidator.Validate(proposed, _store.Options);
        // The drive rule compares the committed document with the proposed one.
        if (_rootDrives is not null)
            errors = [.. errors, .. SettingsValidator.CheckRootDrives(current, proposed, _rootDrives)];
        // The schema round-trip runs only when the validator found nothing, so schema failures
        // never pile onto validation errors. The schema error's field is its location, else its
        // keyword, else empty.
        if (errors.Count == 0)
        {
            // Round-trip the document and check the settings schema, so a proposal the schema would
            // reject never opens.
            var schema = SettingsSchema.Validate(SettingsJson.Serialize(proposed));
            if (!schema.IsValid)
            {
                errors =
                [
                    new SettingsError(
                        "settings_schema_invalid",
                        schema.FailedLocation ?? schema.FailedKeyword ?? string.Empty),
                ];
            }
        }
        if (errors.Count > 0) return ProposeResult.Refused("settings_invalid", errors);

        var keyRefusal = CheckKeys(current, proposed, keyChanges);
        if (keyRefusal is not null) return ProposeResult.Refused(keyRefusal);

        // A new key is bound to the server origin at write time; with no server origin it has
        // nothing to be bound to.
        if (keyChanges.Any(k => k.NewKey is not null)
            && KeyOriginBinding.OriginOf(proposed.Server.BaseUrl) is null)
        {
            return ProposeResult.Refused("key_server_unset");
        }

        var changes = SettingsDiff.Compute(current, proposed, keyChanges);
        // A document identical to the committed one, with no key operation, opens nothing.
        if (changes.Count == 0) return ProposeResult.Refused("change_empty");

        return Open(
            current.SettingsVersion,
            proposed,
            keyChanges,
            changes,
            proposer,
            breakerResetCompanyId: null,
            scopeCompanyId: scopeCompanyId);
    }

    /// <summary>
    /// Proposes a company-tab change: the named company's block and, when given, its routing rules,
    /// merged into the committed document and proposed as an ordinary change scoped to that company.
    /// The request may name only its own company, and a caller who does not manage the installation
    /// may not add branch dictionaries the company does not already hold. A refusal's errors are
    /// re-expressed in the company's own terms (see <see cref="ScopeErrors"/>).
    /// </summary>
    public ProposeResult ProposeCompanyChange(CompanyChangeRequest request, ChangeActor proposer)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CompanyId);
        ArgumentNullException.ThrowIfNull(request.Company);
        ArgumentNullException.ThrowIfNull(request.KeyChanges);

        var id = request.CompanyId;
        // A mismatched company id is a caller error and throws, unlike a stale or unknown company,
        // which is refused.
        if (!string.Equals(request.Company.CompanyId, id, StringComparison.Ordinal)
            || (request.Routing?.Any(r => r is null
                    || !string.Equals(r.CompanyId, id, StringComparison.Ordinal)) ?? false)
            || request.KeyChanges.Any(k => k is null
                || !string.Equals(k.CompanyId, id, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "A company change may name only its own company.", nameof(request));
        }

        var current = Current;
        if (request.BaseVersion != current.SettingsVersion)
            return ProposeResult.Refused("change_stale");

        int ownIndex = -1;
        for (int i = 0; i < current.Companies.Count; i++)
        {
            if (string.Equals(current.Companies[i].CompanyId, id, StringComparison.Ordinal))
            {
                ownIndex = i;
                break;
            }
        }

        if (ownIndex < 0) return ProposeResult.Refused("change_company_unknown");

        // A caller who does not manage the installation may only keep dictionaries already held.
        if (!proposer.ManagesInstallation
            && !DicsAlreadyHeld(current.Companies[ownIndex].Branches, request.Company.Branches))
        {
            return ProposeResult.Refused("company_dic_admin_only");
        }

        // Only the company's own block is replaced, in place. When routing is given, the other
        // companies' rules keep their order and the company's own rules move to the end. A null
        // Routing keeps every committed rule, including the company's own.
        var merged = current with
        {
            Companies = [.. current.Companies.Select(
                (c, i) => i == ownIndex ? request.Company : c)],
            Routing = request.Routing is null
                ? current.Routing
                : [.. current.Routing.Where(r => !string.Equals(
                        r.CompanyId, id, StringComparison.Ordinal)), .. request.Routing],
        };

        var result = Propose(
            new SettingsChangeRequest(merged, request.KeyChanges), proposer, scopeCompanyId: id);
        return result.IsAccepted
            ? result
            : result with { Errors = ScopeErrors(result.Errors!, merged, ownIndex, id) };
    }

    private static bool DicsAlreadyHeld(
        IReadOnlyList<BranchSettingsV1> current, IReadOnlyList<BranchSettingsV1> proposed)
    {
        var held = current.Select(b => b.Dic).ToHashSet(StringComparer.Ordinal);
        // An empty proposed branch list always passes. Only dictionaries missing from the current
        // branches fail.
        return proposed.All(b => held.Contains(b.Dic));
    }

    /// <summary>
    /// Proposes a bound action: its changes form the summary and the hash, and the confirm prechecks
    /// and applies the action. The settings document does not move.
    /// </summary>
    public ProposeResult ProposeAction(IProposedAction action, ChangeActor proposer)
    {
        ArgumentNullException.ThrowIfNull(action);
        ValidateActor(proposer);
        // A document change, an apply proposal and a breaker reset each reach Open through their own
        // propose operation.
        if (action.Kind is ProposalKind.Settings or ProposalKind.Breaker or ProposalKind.PendingRoot)
            throw new ArgumentException(
                "An action proposal needs its own kind.", nameof(action));
        if (action.Changes.Count == 0)
            return ProposeResult.Refused("change_empty");

        var changes = action.Changes.Select(
            c => new SettingChange(c.Category, c.Field, c.Old, c.New, c.Line, c.CompanyId)).ToList();
        var current = Current;
        // The committed document is carried as the proposal's document, and no key changes ride
        // along. The changes serve only the summary and the hash.
        return Open(
            current.SettingsVersion, current, [], changes, proposer,
            breakerResetCompanyId: null, scopeCompanyId: null, action: action);
    }

    /// <summary>
    /// Proposes promoting the pending root (<c>root.pending</c>) to the served root; refused with
    /// <see cref="PendingRootNone"/> when none is pending. The proposal has its own
    /// <see cref="ProposalKind.PendingRoot"/> kind. The confirm re-checks the base revision and the
    /// pending root; a mismatch changes nothing.
    /// </summary>
    public ProposeResult ProposeApplyPendingRoot(ChangeActor proposer)
    {
        ValidateActor(proposer);

        var current = Current;
        var pending = current.PendingRoot;
        if (pending is null) return ProposeResult.Refused(PendingRootNone);

        var change = new SettingChange(
            "root", "root", current.Root, pending,
            SettingsText.Line(
                "Line_ValueChanged",
                new SettingsText.Localized("Field_root"), current.Root!, pending),
            null);

        return Open(
            current.SettingsVersion, current, [], [change], proposer,
            breakerResetCompanyId: null, scopeCompanyId: null, pendingRoot: pending);
    }

    /// <summary>
    /// The scope and the kind of a proposal that is still open. False once it has expired or been
    /// spent — the caller then falls through to the service, which refuses the confirm or cancel.
    /// </summary>
    public bool TryGetOpenProposal(
        string changeId, out string? scopeCompanyId, out ProposalKind kind)
    {
        ArgumentNullException.ThrowIfNull(changeId);
        using (_gate.EnterScope())
        {
            PruneLocked(_time.GetUtcNow());
            if (_open.TryGetValue(changeId, out var proposal))
            {
                scopeCompanyId = proposal.ScopeCompanyId;
                kind = proposal.Kind;
                return true;
            }
        }
        // The kind on a miss is a placeholder and only meaningful when the result is true.
        scopeCompanyId = null;
        kind = ProposalKind.Settings;
        return false;
    }

    /// <summary>
    /// <see cref="TryGetOpenProposal"/> for a caller that needs only the scope.
    /// </summary>
    public bool TryGetOpenProposalScope(string changeId, out string? scopeCompanyId)
    {
        ArgumentNullException.ThrowIfNull(changeId);
        using (_gate.EnterScope())
        {
            PruneLocked(_time.GetUtcNow());
            if (_open.TryGetValue(changeId, out var proposal))
            {
                scopeCompanyId = proposal.ScopeCompanyId;
                return true;
            }
        }
        scopeCompanyId = null;
        return false;
    }

    /// <summary>
    /// Re-expresses a merged-document refusal in the company's own terms: the company's own block
    /// becomes <c>company</c> and another company's block collapses to <c>company</c>; a routing index
    /// becomes the position among the company's own rules, and another company's rule collapses to
    /// <c>routing</c>. A schema failure collapses to <c>routing</c> or <c>company</c> by where it
    /// failed; any other field stays as it is.
    /// </summary>
    internal static IReadOnlyList<SettingsError> ScopeErrors(
        IReadOnlyList<SettingsError> errors,
        RpSettingsV1 merged,
        int ownIndex,
        string companyId)
    {
        // Position of each of the company's own rules among its rules in the merged document.
        var ownRules = new Dictionary<int, int>();
        // Each rule's position is counted among the company's own rules only. With merged routing
        // [other, own, other, own], the map is {1:0, 3:1}, so "routing[3]" plus its rest becomes
        // "routing[1]" plus the same rest.
        for (int i = 0, own = 0; i < merged.Routing.Count; i++)
            if (string.Equals(merged.Routing[i].CompanyId, companyId, StringComparison.Ordinal))
                ownRules[i] = own++;

        // Several errors from other companies' blocks collapse to the same bare field. Distinct
        // folds them by record equality, so each appears once.
        return [.. errors
            .Select(e => e with { Field = ScopeField(e, ownIndex, ownRules) })
            .Distinct()];
    }

    private static string ScopeField(SettingsError error, int ownIndex, IReadOnlyDictionary<int, int> ownRules)
    {
        string where = error.Field;
        if (string.Equals(error.Code, "settings_schema_invalid", StringComparison.Ordinal))
        {
            // Routing is tested first, so a location mentioning both becomes "routing". "compan"
            // matches both "company" and "companies".
            return where.Contains("routing", StringComparison.Ordinal)
                ? "routing"
                : where.Contains("compan", StringComparison.Ordinal)
                    ? "company"
                    : where;
        }

        if (TryIndex(where, "companies[", out int c, out string rest))
            return c == ownIndex ? "company" + rest : "company";
        if (TryIndex(where, "routing[", out int r, out rest))
            return ownRules.TryGetValue(r, out int own)
                ? "routing[" + own.ToString(CultureInfo.InvariantCulture) + "]" + rest
                : "routing";
        return where;
    }

    private static bool TryIndex(string field, string prefix, out int index, out string rest)
    {
        index = -1;
        rest = string.Empty;
        if (!field.StartsWith(prefix, StringComparison.Ordinal)) return false;
        int close = field.IndexOf(']', prefix.Length);
        if (close < 0) return false;
        // NumberStyles.None rejects signs and whitespace. "companies[2]" followed by a rest gives
        // index 2, and the rest is everything after the bracket.
        if (!int.TryParse(field.AsSpan(prefix.Length, close - prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out index))
            return false;
        rest = field[(close + 1)..];
        return true;
    }

    /// <summary>
    /// Proposes resetting one company's breaker. This is not a settings change: the confirm appends
    /// the proposal's audit rows and runs the breaker reset, and the settings revision does not move.
    /// </summary>
    public ProposeResult ProposeBreakerReset(string companyId, ChangeActor proposer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyId);
        ValidateActor(proposer);

        var current = Current;
        if (!current.Companies.Any(c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal)))
            return ProposeResult.Refused("change_company_unknown");

        var change = SettingsDiff.BreakerReset(companyId);
        return Open(
            current.SettingsVersion, current, [], [change], proposer,
            breakerResetCompanyId: companyId, scopeCompanyId: null);
    }

    // ------------------------------------------------------------------ confirm

    /// <summary>
    /// Confirms an open proposal. Refused with <c>change_already_used</c> on the second call,
    /// <c>change_unknown</c> for an id that is not open, <c>change_proposer_mismatch</c> for a
    /// different actor, <c>change_expired</c> after ten minutes, <c>change_hash_mismatch</c> when the
    /// summary hash differs, and <c>change_stale</c> when the committed revision moved.
    /// </summary>
    public async Task<ConfirmResult> ConfirmAsync(
        string changeId, string summaryHash, ChangeActor actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(changeId);
        ArgumentNullException.ThrowIfNull(summaryHash);
        ValidateActor(actor);

        Proposal proposal;
        // This lock does not prune. An expired proposal that is still held gets past the lookups
        // and is refused as change_expired, while one already pruned answers change_unknown.
        lock (_gate)
        {
            if (_used.ContainsKey(changeId))
                return ConfirmResult.Refused("change_already_used");
            if (!_open.TryGetValue(changeId, out var open))
                return ConfirmResult.Refused("change_unknown");
            if (!SameCaller(open, actor))
                return ConfirmResult.Refused("change_proposer_mismatch");
            _open.Remove(changeId);
            proposal = open;
            // A confirm spends the id even when it is then refused.
            _used[changeId] = open.ExpiresAtUtc;
            if (_time.GetUtcNow() >= open.ExpiresAtUtc)
                return ConfirmResult.Refused("change_expired");
            // The hash is compared in constant time over the UTF-8 bytes. A hash of a different
            // length compares unequal.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(summaryHash), Encoding.UTF8.GetBytes(open.SummaryHash)))
            {
                return ConfirmResult.Refused("change_hash_mismatch");
            }
        }

        // The dispatch order is breaker reset, then bound action, then pending root. Only a
        // proposal with none of these commits a document.
        if (proposal.BreakerResetCompanyId is { } breakerCompanyId)
        {
            return await ConfirmBreakerResetAsync(changeId, proposal, breakerCompanyId, actor, cancellationToken)
                .ConfigureAwait(false);
        }
        if (proposal.Action is { } action)
        {
            return await ConfirmActionAsync(changeId, proposal, action, actor, cancellationToken)
                .ConfigureAwait(false);
        }
        if (proposal.PendingRoot is { } pendingRoot)
        {
            return await ConfirmPendingRootAsync(changeId, proposal, pendingRoot, actor, cancellationToken)
                .ConfigureAwait(false);
        }

        await _apply.WaitAsync(cancellationToken).ConfigureAwait(false);
        RpSettingsV1 previous;
        RpSettingsV1 next;
        bool routingChanged;
        List<string> removedKeys;
        try
        {
            var current = Current;
            // The revision may move between propose and confirm. The check runs under _apply so
            // that no other commit can slip in before this one.
            if (current.SettingsVersion != proposal.BaseVersion)
                return ConfirmResult.Refused("change_stale");

            previous = current;
            // The committed revision is always the base plus one, whatever revision the proposal
            // carried.
            next = proposal.Proposed with { SettingsVersion = current.SettingsVersion + 1 };
            routingChanged = SettingsDiff.RoutingDiffers(current.Routing, next.Routing);
            var removedCompanies = SettingsDiff.RemovedCompanies(current, next);
            var utc = _time.GetUtcNow();
            await _log.AppendAsync(
                proposal.Changes.Select(c => Entry(utc, actor, changeId, c)).ToList(), cancellationToken)
                .ConfigureAwait(false);
            // A removed company's key is deleted after the commit rather than written.
            await WriteKeysThenCommitAsync(
                proposal.KeyChanges
                    .Where(k => !removedCompanies.Contains(k.CompanyId, StringComparer.Ordinal))
                    .ToList(),
                next,
                cancellationToken).ConfigureAwait(false);
            // The new document is published only after SaveAsync succeeded, so Current never
            // returns a document that was not persisted.
            Volatile.Write(ref _current, next);
            foreach (var company in removedCompanies)
                await _secrets.DeleteAsync(company, cancellationToken).ConfigureAwait(false);

            // Removed keys are the explicit key removals plus every company whose block went away,
            // deduplicated and sorted ordinally.
            removedKeys = proposal.KeyChanges
                .Where(k => k.NewKey is null)
                .Select(k => k.CompanyId)
                .Union(removedCompanies, StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();
        }
        finally
        {
            _apply.Release();
        }

        var savedKeys = proposal.KeyChanges
            .Where(k => k.NewKey is not null)
            .Select(k => k.CompanyId)
            .Order(StringComparer.Ordinal)
            .ToList();
        // Both events fire after _apply is released. SemaphoreSlim is not reentrant, so a handler
        // that confirms or applies would otherwise wait on itself.
        Applied?.Invoke(this, new SettingsAppliedEventArgs(previous, next, savedKeys, removedKeys));
        if (routingChanged)
        {
            RoutingChanged?.Invoke(this, new RoutingChangedEventArgs(
                next.SettingsVersion, SettingsProjection.RoutingTable(next)));
        }
        return new ConfirmResult(next.SettingsVersion);
    }

    private async Task<ConfirmResult> ConfirmBreakerResetAsync(
        string changeId, Proposal proposal, string companyId, ChangeActor actor,
        CancellationToken cancellationToken)
    {
        await _apply.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = Current;
            // The company may have been removed since the proposal, so it is checked again under
            // the apply lock.
            if (!current.Companies.Any(c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal)))
                return ConfirmResult.Refused("change_company_unknown");
            if (_breakerReset is null)
                return ConfirmResult.Refused("change_action_unavailable");

            var utc = _time.GetUtcNow();
            // The audit rows are written before the reset runs, so a failed reset still leaves its
            // commanded rows.
            await _log.AppendAsync(
                proposal.Changes.Select(c => Entry(utc, actor, changeId, c)).ToList(), cancellationToken)
                .ConfigureAwait(false);

            // A failing reset refuses the request with its own code.
            var failure = await _breakerReset(companyId, cancellationToken).ConfigureAwait(false);
            if (failure is not null) return ConfirmResult.Refused(failure);

            // The document revision did not move: a breaker reset is not a settings change.
            return new ConfirmResult(current.SettingsVersion);
        }
        finally
        {
            _apply.Release();
        }
    }

    private async Task<ConfirmResult> ConfirmActionAsync(
        string changeId, Proposal proposal, IProposedAction action, ChangeActor actor,
        CancellationToken cancellationToken)
    {
        await _apply.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The action's own applicability check is the first thing the confirm runs, before any
            // ledger row: a declined action leaves nothing behind.
            var precheck = await action.PrecheckAsync(cancellationToken).ConfigureAwait(false);
            if (precheck is not null) return ConfirmResult.Refused(precheck);

            var utc = _time.GetUtcNow();
            await _log.AppendAsync(
                proposal.Changes.Select(c => Entry(utc, actor, changeId, c)).ToList(), cancellationToken)
                .ConfigureAwait(false);
            var failure = await action.ApplyAsync(actor, cancellationToken).ConfigureAwait(false);
            if (failure is not null)
            {
                // The change log records what was commanded: an outcome row names what did not happen.
                var commanded = proposal.Changes[0];
                var outcome = new SettingChange(
                    commanded.Category, commanded.Category + ".outcome",
                    null, failure, default, null);
                await _log.AppendAsync(
                    new[] { Entry(_time.GetUtcNow(), actor, changeId, outcome) }, cancellationToken)
                    .ConfigureAwait(false);
                return ConfirmResult.Refused(failure);
            }

            // The settings revision does not move: an action is not a document change.
            return new ConfirmResult(Current.SettingsVersion);
        }
        finally
        {
            _apply.Release();
        }
    }

    private async Task<ConfirmResult> ConfirmPendingRootAsync(
        string changeId, Proposal proposal, string pendingRoot, ChangeActor actor,
        CancellationToken cancellationToken)
    {
        await _apply.WaitAsync(cancellationToken).ConfigureAwait(false);
        RpSettingsV1 previous;
        RpSettingsV1 next;
        try
        {
            var current = Current;
            // A pending root withdrawn in the meantime is refused as none pending; nothing changes.
            if (current.PendingRoot is null) return ConfirmResult.Refused(PendingRootNone);
            // Both the revision and the pending root must be unchanged. A different pending root
            // under the same revision is also stale.
            if (current.SettingsVersion != proposal.BaseVersion
                || !string.Equals(current.PendingRoot, pendingRoot, StringComparison.Ordinal))
            {
                return ConfirmResult.Refused("change_stale");
            }

            previous = current;
            // Promotion clears the pending root and moves the revision by one.
            next = current with { Root = pendingRoot, PendingRoot = null, SettingsVersion = current.SettingsVersion + 1 };
            var utc = _time.GetUtcNow();
            await _log.AppendAsync(
                proposal.Changes.Select(c => Entry(utc, actor, changeId, c)).ToList(), cancellationToken)
                .ConfigureAwait(false);
            await _store.SaveAsync(next, cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref _current, next);
        }
        finally
        {
            _apply.Release();
        }

        // No key or company changed, so the event names none.
        Applied?.Invoke(this, new SettingsAppliedEventArgs(
            previous, next, [], []));
        return new ConfirmResult(next.SettingsVersion);
    }

    // ------------------------------------------------------------------ cancellation

    /// <summary>
    /// Cancels an open proposal (the control's <c>cancelproposal</c>): the proposal ends with no
    /// ledger row and no applied setting. Caller-scoped like confirm. Idempotent only after the
    /// fact — cancelling twice answers <see cref="CancelOutcome.NotOpen"/> the second time.
    /// </summary>
    public CancelOutcome Cancel(string changeId, ChangeActor actor)
    {
        ArgumentNullException.ThrowIfNull(changeId);
        ValidateActor(actor);
        lock (_gate)
        {
            PruneLocked(_time.GetUtcNow());
            if (!_open.TryGetValue(changeId, out var proposal))
                return CancelOutcome.NotOpen;
            if (!SameCaller(proposal, actor))
                return CancelOutcome.NotProposer;
            // A cancel leaves no ledger row, unlike a confirm.
            _open.Remove(changeId);
            // A cancelled id is remembered until the leeway runs out, so a later confirm of it
            // reports change_already_used rather than change_unknown.
            _used[changeId] = proposal.ExpiresAtUtc;
            return CancelOutcome.Cancelled;
        }
    }

    // ------------------------------------------------------------------ pending root

    /// <summary>
    /// Promotes <c>root.pending</c> to the served root directly, without a proposal, and audits the
    /// change. False when no root is pending.
    /// </summary>
    public async Task<bool> ApplyPendingRootAsync(ChangeActor actor, CancellationToken cancellationToken)
    {
        ValidateActor(actor);
        await _apply.WaitAsync(cancellationToken).ConfigureAwait(false);
        RpSettingsV1 previous;
        RpSettingsV1 next;
        try
        {
            var current = Current;
            if (current.PendingRoot is null) return false;
            previous = current;
            next = current with
            {
                Root = current.PendingRoot,
                PendingRoot = null,
                SettingsVersion = current.SettingsVersion + 1,
            };
            var change = new SettingChange(
                "root", "root", current.Root, next.Root, default, null);
            // A direct apply has no proposal, so its audit row gets a fresh id of its own.
            await _log.AppendAsync(
                new[] { Entry(_time.GetUtcNow(), actor, Guid.NewGuid().ToString("D"), change) },
                cancellationToken).ConfigureAwait(false);
            // Save first, then publish, as in a document confirm.
            await _store.SaveAsync(next, cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref _current, next);
        }
        finally
        {
            _apply.Release();
        }

        // No key or company changed, so the event names none.
        Applied?.Invoke(this, new SettingsAppliedEventArgs(
            previous, next, [], []));
        return true;
    }

    /// <inheritdoc />
    public void Dispose() => _apply.Dispose();

    // ------------------------------------------------------------------ internals

    /// <summary>
    /// Writes the key operations through the vault, then commits the document — restoring the
    /// previous vault entries and rethrowing if the commit fails, so persistence stays all-or-nothing.
    /// </summary>
    private async Task WriteKeysThenCommitAsync(
        List<KeyChange> keys, RpSettingsV1 next, CancellationToken cancellationToken)
    {
        var previous = new List<(string Company, SecretString? Key)>(keys.Count);
        try
        {
            foreach (var key in keys)
            {
                var old = await _secrets.GetAsync(key.CompanyId, cancellationToken).ConfigureAwait(false);
                previous.Add((key.CompanyId, old));
                if (key.NewKey is null)
                    await _secrets.DeleteAsync(key.CompanyId, cancellationToken).ConfigureAwait(false);
                else
                {
                    // Propose already refused new keys without an origin. The origin is derived
                    // again here from the document being committed.
                    var origin = KeyOriginBinding.OriginOf(next.Server.BaseUrl)
                        ?? throw new InvalidOperationException("key_server_unset");
                    await _secrets.SetAsync(key.CompanyId, KeyOriginBinding.Seal(origin, key.NewKey), cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            await _store.SaveAsync(next, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Vault entries are restored in reverse order, using CancellationToken.None so a
            // cancelled request still restores them. An entry that was absent before is deleted
            // again. Only the companies reached before the failure are in the list.
            for (int i = previous.Count - 1; i >= 0; i--)
            {
                var (company, key) = previous[i];
                if (key is null)
                    await _secrets.DeleteAsync(company, CancellationToken.None).ConfigureAwait(false);
                else
                    await _secrets.SetAsync(company, key, CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    private ProposeResult Open(
        long baseVersion,
        RpSettingsV1 proposed,
        IReadOnlyList<KeyChange> keyChanges,
        IReadOnlyList<SettingChange> changes,
        ChangeActor proposer,
        string? breakerResetCompanyId,
        string? scopeCompanyId,
        IProposedAction? action = null,
        string? pendingRoot = null)
    {
        // The id and the hash are built outside the lock. Only the bookkeeping on _open and _used
        // runs under _gate.
        var changeId = Guid.NewGuid().ToString("D");
        var summary = changes.Select(c => c.Line).ToList();
        var hash = SummaryHash(changeId, summary);
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            PruneLocked(now);
            // The caller's own share first: at its cap the caller's oldest proposal gives way. At the
            // installation cap an installation administrator displaces the oldest proposal of a caller
            // who does not manage the installation; anyone else is refused.
            var own = _open.Where(p => SameCaller(p.Value, proposer)).ToList();
            // At the per-caller cap, removing one of the caller's own proposals leaves the total
            // unchanged, so the installation cap is not checked in this branch. The earliest
            // expiry is the oldest proposal because every proposal gets the same lifetime. An
            // evicted id is not recorded in _used, so its confirm answers change_unknown.
            if (own.Count >= MaxOpenProposalsPerCaller)
                _open.Remove(own.MinBy(p => p.Value.ExpiresAtUtc).Key);
            else if (_open.Count >= MaxOpenProposals)
            {
                // A caller who does not manage the installation never displaces anyone. An
                // administrator only displaces proposals of non-administrators, so with 16
                // administrator proposals open the request is refused.
                var evictable = proposer.ManagesInstallation
                    ? _open.Where(p => !p.Value.ProposerManagesInstallation)
                    : Enumerable.Empty<KeyValuePair<string, Proposal>>();
                if (!evictable.Any())
                    return ProposeResult.Refused("change_capacity_reached");
                _open.Remove(evictable.MinBy(p => p.Value.ExpiresAtUtc).Key);
            }

            _open[changeId] = new Proposal(
                baseVersion,
                proposed,
                keyChanges,
                changes,
                hash,
                now + ProposalLifetime,
                proposer.WindowsUser,
                proposer.UserSid,
                breakerResetCompanyId,
                scopeCompanyId,
                proposer.ManagesInstallation)
            {
                Action = action,
                PendingRoot = pendingRoot,
            };
        }
        return new ProposeResult(new ChangeProposal(changeId, summary, hash, now + ProposalLifetime), null, []);
    }

    private static bool SameCaller(Proposal proposal, ChangeActor actor)
    {
        // When neither side carries a SID, the user name compares case-insensitively; otherwise the
        // SIDs must match.
        if (proposal.ProposerSid is null && actor.UserSid is null)
        {
            return string.Equals(proposal.Proposer, actor.WindowsUser, StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(proposal.ProposerSid, actor.UserSid, StringComparison.Ordinal);
    }

    internal static string SummaryHash(string changeId, IReadOnlyList<SummaryLine> summary)
    {
        // The hash covers a fixed domain prefix, the change id and each line's two texts. A U+001F
        // separator sits between the texts, and each line ends with a newline. Two proposals with
        // identical summaries still hash differently because their ids differ. The result is 64
        // lowercase hex characters.
        var builder = new StringBuilder("rp-settings-change.v1\n").Append(changeId).Append('\n');
        foreach (var line in summary)
            builder.Append(line.Sk).Append('\u001F').Append(line.En).Append('\n');
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    private static string? CheckKeys(
        RpSettingsV1 current, RpSettingsV1 proposed, IReadOnlyList<KeyChange> keys)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Each company may appear once among the key changes.
            if (!seen.Add(key.CompanyId)) return "key_change_duplicate";
            bool existsAfter = proposed.Companies.Any(
                c => string.Equals(c.CompanyId, key.CompanyId, StringComparison.Ordinal));
            bool existsBefore = current.Companies.Any(
                c => string.Equals(c.CompanyId, key.CompanyId, StringComparison.Ordinal));
            // A key for a company that is absent after the change is only accepted as a removal of
            // a company that exists now. Setting a key for a removed company, or naming one that
            // never existed, is refused.
            if (!existsAfter && (key.NewKey is not null || !existsBefore))
                return "key_company_unknown";
        }
        return null;
    }

    private static ChangeLogEntryV1 Entry(
        DateTimeOffset utc, ChangeActor actor, string changeId, SettingChange change) => new()
    {
        Utc = utc,
        WindowsUser = actor.WindowsUser,
        Machine = actor.Machine,
        ChangeId = changeId,
        Category = change.Category,
        Field = change.Field,
        Old = change.Old,
        New = change.New,
        UserSid = actor.UserSid,
        CompanyId = change.CompanyId,
    };

    private static void ValidateActor(ChangeActor actor)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor.WindowsUser);
        ArgumentException.ThrowIfNullOrWhiteSpace(actor.Machine);
    }

    private void PruneLocked(DateTimeOffset now)
    {
        foreach (var id in _open.Where(p => now >= p.Value.ExpiresAtUtc).Select(p => p.Key).ToList())
            _open.Remove(id);
        foreach (var id in _used.Where(u => now >= u.Value + ProposalLifetime).Select(u => u.Key).ToList())
            _used.Remove(id);
    }

    private sealed record Proposal(
        long BaseVersion,
        RpSettingsV1 Proposed,
        IReadOnlyList<KeyChange> KeyChanges,
        IReadOnlyList<SettingChange> Changes,
        string SummaryHash,
        DateTimeOffset ExpiresAtUtc,
        string? Proposer,
        string? ProposerSid,
        string? BreakerResetCompanyId,
        string? ScopeCompanyId,
        bool ProposerManagesInstallation)
    {
        // A bound action's method. Null for a settings-document change, a breaker reset or an apply
        // proposal.
        public IProposedAction? Action { get; init; }

        // The pending root a root-promotion proposal will apply. Null for every other proposal.
        public string? PendingRoot { get; init; }

        /// <summary>
        /// An action's own kind wins. Otherwise a pending root means PendingRoot, and a breaker
        /// company means Breaker.
        /// </summary>
        public ProposalKind Kind => Action?.Kind
            ?? (PendingRoot is not null
                ? ProposalKind.PendingRoot
                : BreakerResetCompanyId is null ? ProposalKind.Settings : ProposalKind.Breaker);
    }
}
