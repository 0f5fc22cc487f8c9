using System.Collections.Concurrent;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// The pipe layer's bridge to the settings core (ADR-003). Owns the cancelled-change memory that
/// makes <c>ConfirmChange</c> on a cancelled change answer <c>change_cancelled</c>: a confirm can
/// arrive after the core has already forgotten the change (the proposal lifetime), so the IPC layer
/// keeps its own record.
/// </summary>
public sealed class SettingsIpcHandler
{
    private readonly SettingsChangeService _settings;
    private readonly ChangeLog _log;
    private readonly IRpFileSystem _fileSystem;
    private readonly TimeProvider _time;
    // Cancelled-change memory, keyed by change id: only a successful cancel records an entry.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _cancelled = new(StringComparer.Ordinal);

    /// <summary>Default change-log page size (FR-009).</summary>
    public const int DefaultPageSize = 50;

    /// <summary>Cap on change-log page size (FR-009).</summary>
    public const int MaxPageSize = 200;

    /// <param name="settings">The singleton settings core.</param>
    /// <param name="log">The immutable change log (paging source).</param>
    /// <param name="fileSystem">File system port (change-log directory listing).</param>
    /// <param name="time">Time abstraction (cancelled-memory pruning).</param>
    public SettingsIpcHandler(SettingsChangeService settings, ChangeLog log, IRpFileSystem fileSystem, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(time);
        _settings = settings;
        _log = log;
        _fileSystem = fileSystem;
        _time = time;
    }

    /// <summary>Per-commit routing change, raised by the settings core.</summary>
    public event EventHandler<RoutingChangedEventArgs>? RoutingChanged
    {
        // Handlers attach directly to the core's event, so this class keeps no subscriber list of
        // its own.
        add => _settings.RoutingChanged += value;
        remove => _settings.RoutingChanged -= value;
    }

    /// <summary>Proposes a settings change over the <c>RpSettings.v1</c> wire dialect.</summary>
    /// <param name="request">The propose request.</param>
    /// <param name="proposer">The authenticated Windows proposer.</param>
    /// <param name="cancellationToken">Abort token.</param>
    public Task<ProposeChangeResult> ProposeChangeAsync(ProposeChangeRequest request, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Proposed);
        ArgumentNullException.ThrowIfNull(request.KeyChanges);
        // Each wire entry is converted before the core sees the request, so a null entry throws
        // here.
        var keyChanges = request.KeyChanges.Select(ToKeyChange).ToList();
        var result = _settings.Propose(new SettingsChangeRequest(request.Proposed, keyChanges), proposer);
        return Task.FromResult(new ProposeChangeResult(result.Proposal, result.RefusalCode, result.Errors));
    }

    /// <summary>
    /// Proposes a company-management change (ADR-025): the company's row and its key changes
    /// arrive in ONE request against the settings revision the change was composed against.
    /// </summary>
    /// <param name="request">The propose request.</param>
    /// <param name="proposer">The authenticated Windows proposer.</param>
    /// <param name="cancellationToken">Abort token.</param>
    public Task<ProposeChangeResult> ProposeCompanyChangeAsync(ProposeCompanyChangeRequest request, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CompanyId);
        ArgumentNullException.ThrowIfNull(request.Company);
        ArgumentNullException.ThrowIfNull(request.KeyChanges);
        var keyChanges = request.KeyChanges.Select(ToKeyChange).ToList();
        var result = _settings.ProposeCompanyChange(new CompanyChangeRequest(
            request.CompanyId, request.SettingsVersion, request.Company, request.Routing, keyChanges), proposer);
        return Task.FromResult(new ProposeChangeResult(result.Proposal, result.RefusalCode, result.Errors));
    }

    /// <summary>Checks whether the change is an OPEN proposal and returns its company scope.</summary>
    public bool TryGetOpenProposalScope(string changeId, out string? scopeCompanyId)
        => _settings.TryGetOpenProposalScope(changeId, out scopeCompanyId);

    /// <summary>
    /// Identifies an OPEN proposal, its company scope AND kind without exposing anything else.
    /// </summary>
    public bool TryGetOpenProposal(string changeId, out string? scopeCompanyId, out ProposalKind kind)
        => _settings.TryGetOpenProposal(changeId, out scopeCompanyId, out kind);

    /// <summary>
    /// Confirms a change: <c>change_cancelled</c> when it was cancelled, otherwise the core's
    /// own confirm answer.
    /// </summary>
    /// <param name="request">The confirm request (change id + summary hash).</param>
    /// <param name="actor">The authenticated Windows confirm actor.</param>
    /// <param name="cancellationToken">Abort token.</param>
    public async Task<ConfirmChangeResult> ConfirmChangeAsync(ConfirmChangeRequest request, Lanmedor.Settings.ChangeActor actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ChangeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SummaryHash);
        // Pruning keeps the memory bounded. A confirm arriving more than one ProposalLifetime
        // after the cancel falls through to the core's own answer.
        PruneCancelled();
        // This is checked before asking the core, because the core may already have forgotten a
        // cancelled change and would answer something other than change_cancelled.
        if (_cancelled.ContainsKey(request.ChangeId))
        {
            return new ConfirmChangeResult(null, IpcErrorCodes.ChangeCancelled);
        }

        var result = await _settings.ConfirmAsync(request.ChangeId, request.SummaryHash, actor, cancellationToken).ConfigureAwait(false);
        return new ConfirmChangeResult(result.SettingsVersion, result.RefusalCode);
    }

    /// <summary>Cancels a proposal; remembers the cancellation so a late confirm answers <c>change_cancelled</c>.</summary>
    /// <param name="request">The cancel request (change id).</param>
    /// <param name="actor">The authenticated Windows cancel actor.</param>
    /// <param name="cancellationToken">Abort token.</param>
    public Task<CancelChangeResult> CancelChangeAsync(CancelChangeRequest request, Lanmedor.Settings.ChangeActor actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ChangeId);
        ArgumentNullException.ThrowIfNull(actor);
        PruneCancelled();
        var outcome = _settings.Cancel(request.ChangeId, actor);
        // Only a successful cancel is recorded, so a refused or failed cancel cannot make a later
        // confirm answer change_cancelled.
        if (outcome is CancelOutcome.Cancelled)
        {
            _cancelled[request.ChangeId] = _time.GetUtcNow();
        }

        // Every outcome other than NotProposer answers success. Only the Cancelled outcome is
        // remembered above.
        return Task.FromResult(outcome == CancelOutcome.NotProposer
            ? new CancelChangeResult(false, "change_proposer_mismatch")
            : new CancelChangeResult(true, null));
    }

    /// <summary>Reads the secret-free settings (<c>GetSettings</c>).</summary>
    public GetSettingsResult GetSettings() => new(_settings.Current);

    /// <summary>
    /// Reads the installation settings with the company and routing rows FILTERED to the caller's
    /// visible scope. <paramref name="viewsCompany"/> is the authorization policy's row-scope
    /// predicate (ADR-021); without a predicate every row is returned.
    /// </summary>
    public GetSettingsResult GetSettings(Func<string, bool> viewsCompany)
    {
        var current = _settings.Current;
        // A null predicate is treated as unrestricted and returns every row.
        if (viewsCompany is null)
        {
            return new GetSettingsResult(current);
        }

        // Only Companies and Routing are filtered. Every other settings field is returned exactly
        // as current holds it.
        return new GetSettingsResult(current with
        {
            Companies = [.. current.Companies.Where(c => viewsCompany(c.CompanyId))],
            Routing = [.. current.Routing.Where(r => viewsCompany(r.CompanyId))],
        });
    }

    /// <summary>
    /// Proposes setting/replacing ONE company's API key (FR-005), a configuration change like
    /// <c>ProposeChange</c>. The rest of the current settings stays as it is; a blank key is refused
    /// with <c>key_empty</c>.
    /// </summary>
    /// <param name="request">The company id plus the new key value.</param>
    /// <param name="proposer">The authenticated Windows proposer.</param>
    /// <param name="cancellationToken">Abort token.</param>
    public Task<SetCompanyKeyResult> SetCompanyKeyAsync(SetCompanyKeyRequest request, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CompanyId);
        // A blank key comes back as a key_empty refusal instead of an argument exception, so the
        // client gets a named outcome.
        if (string.IsNullOrWhiteSpace(request.NewKey))
        {
            return Task.FromResult(new SetCompanyKeyResult(null, IpcErrorCodes.KeyEmpty));
        }

        var current = _settings.Current;
        var change = new KeyChange(request.CompanyId, new SecretString(request.NewKey));
        // The current settings are proposed unchanged apart from this one key. The company id is
        // passed as the proposal's scope.
        var result = _settings.Propose(new SettingsChangeRequest(current, [change]), proposer, request.CompanyId);
        return Task.FromResult(new SetCompanyKeyResult(result.Proposal, result.RefusalCode));
    }

    /// <summary>Reads one change-log page: newest-first [FR-009].</summary>
    public Task<GetChangeLogPageResult> GetChangeLogPageAsync(GetChangeLogPageRequest request, CancellationToken cancellationToken)
        => GetChangeLogPageAsync(request, null, cancellationToken);

    /// <summary>
    /// Reads one change-log page SCOPED to the caller's visibility: newest-first by UTC across the
    /// committed months, the page size counting VISIBLE entries only. <paramref name="visible"/>
    /// is the row-scope predicate (ADR-021); an unrestricted caller passes nothing and receives
    /// every entry.
    /// </summary>
    /// <param name="request">The paging request (0 → default 50; clamps to 200; null = from newest).</param>
    /// <param name="visible">Row-scope predicate over the entries (null = every entry).</param>
    /// <param name="cancellationToken">Abort token.</param>
    public async Task<GetChangeLogPageResult> GetChangeLogPageAsync(GetChangeLogPageRequest request, Func<ChangeLogEntryV1, bool>? visible, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Zero or negative sizes fall back to 50, and larger ones clamp to 200. For example, 500
        // becomes 200.
        var pageSize = request.PageSize > 0 ? Math.Min(request.PageSize, MaxPageSize) : DefaultPageSize;
        var directory = _log.DirectoryPath;
        if (!_fileSystem.DirectoryExists(directory))
        {
            // With no log directory there is nothing to page, so the result is an empty page with
            // no cursor.
            return new GetChangeLogPageResult([], null);
        }

        // Newest first: month files in descending name order, lines from the end.
        var months = _fileSystem
            .ListFiles(directory)
            .Where(f => Path.GetFileName(f).EndsWith(".jsonl", StringComparison.Ordinal))
            .OrderDescending(StringComparer.Ordinal);
        var entries = new List<ChangeLogEntryV1>(pageSize);
        DateTimeOffset? nextBefore = null;
        foreach (var file in months)
        {
            // Each month file is read whole, up to the change log's size cap, before any of its
            // lines are parsed.
            var bytes = await _fileSystem.ReadAllBytesAsync(file, ChangeLog.MaxFileBytes, cancellationToken).ConfigureAwait(false);
            // RemoveEmptyEntries drops the empty piece after the final newline. The lines are then
            // walked from the end to read newest first.
            var lines = System.Text.Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            for (var i = lines.Length - 1; i >= 0; i--)
            {
                var line = System.Text.Encoding.UTF8.GetBytes(lines[i]);
                var entry = SettingsJson.DeserializeLine(line);
                // Before is exclusive, so an entry stamped exactly at the cursor was already
                // served on the previous page.
                if (request.Before is { } before && entry.Utc >= before)
                {
                    continue;
                }

                if (visible is not null && !visible(entry))
                {
                    // Hidden from this caller: skipped without consuming a page slot or advancing
                    // the cursor, so an unrestricted operator's paging is byte-identical.
                    continue;
                }

                // Once the page is full, entries sharing the last kept timestamp are still added,
                // so a page can exceed pageSize. The cursor is exclusive on Utc, so cutting inside
                // a run of equal timestamps would lose the rest of that run on the next page. With
                // pageSize 2 and visible Utc values 10, 9, 9, 8, the page is 10, 9, 9 with cursor
                // 9, and the next page starts at 8.
                if (entries.Count >= pageSize)
                {
                    // A (page+1)th DISTINCT timestamp exists → next page begins before the last UTC.
                    if (entries[^1].Utc != entry.Utc)
                    {
                        return new GetChangeLogPageResult(entries, nextBefore);
                    }
                }

                entries.Add(entry);
                // This tracks the Utc of the last kept entry, which is the cursor handed out if an
                // older distinct timestamp turns up.
                nextBefore = entry.Utc;
            }
        }

        // This is reached only when no further visible entry exists. An exactly full last page
        // therefore returns a null cursor instead of pointing at an empty page.
        return new GetChangeLogPageResult(entries, null);
    }

    private void PruneCancelled()
    {
        var cutoff = _time.GetUtcNow() - SettingsChangeService.ProposalLifetime;
        // Removing entries from a ConcurrentDictionary while enumerating it does not throw. A
        // concurrent cancel may or may not be seen in this pass.
        foreach (var (key, recorded) in _cancelled)
        {
            if (recorded < cutoff)
            {
                _cancelled.TryRemove(key, out _);
            }
        }
    }

    private static KeyChange ToKeyChange(KeyChangeWire wire)
    {
        ArgumentNullException.ThrowIfNull(wire);
        // A null NewKey maps to a null secret, which the wire contract uses to remove the
        // company's key. Any other value becomes the replacement.
        return new KeyChange(wire.CompanyId, wire.NewKey is null ? null : new SecretString(wire.NewKey));
    }
}
