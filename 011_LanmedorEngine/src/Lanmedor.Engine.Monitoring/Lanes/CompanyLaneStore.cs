using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Lanmedor.Api;
using Lanmedor.Core.Lanes;
using Lanmedor.Queue;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Monitoring.Lanes;

/// <summary>
/// The in-memory source of truth for every company's lane state.
/// </summary>
/// <remarks>
/// <para>Consumers subscribe to <see cref="Changed"/> or query by company. When a
/// run-queue database is supplied, every change to a company's pauses is written
/// through to it (RP-1725) and <see cref="LoadAsync"/> restores the persisted
/// pauses when the engine starts.</para>
///
/// <para>The store does not authenticate anything — it only observes the API
/// results it is given and updates the companies' states accordingly.</para>
/// </remarks>
public sealed partial class CompanyLaneStore : IAsyncDisposable
{
    // The classification code of a 403 that refuses the account credential's scope.
    private const string InsufficientScopeCode = "insufficient_scope";

    // One HTTP 403 for a company is a single account-scope episode for that
    // queue identity. Every concurrent action that observed the same account
    // credential joins it. A different queue identity has an independent episode
    // and records its own authoritative scope result.
    private readonly ConcurrentDictionary<string, byte> _accountScopeEpisodes = new(StringComparer.Ordinal);

    /// <summary>
    /// A null database means an in-memory-only store: nothing is loaded and nothing is written
    /// through.
    /// </summary>
    private readonly RpQueueDatabase? _database;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, CompanyLaneState> _states = new(StringComparer.Ordinal);

    // Write-through runs off the caller's synchronous transition, so each write
    // is tracked and awaited by FlushAsync. Until Load has replayed the persisted
    // pauses, live transitions are only recorded and written from the loaded
    // state on completion: replaying a stale pause over a just-made decision
    // must never happen (RP-1725).
    private readonly HashSet<string> _dirtyBeforeLoad = new(StringComparer.Ordinal);
    /// <summary>
    /// _pending, _loaded and _dirtyBeforeLoad are all guarded by _pendingGate. Touch them only
    /// inside it.
    /// </summary>
    private readonly List<Task> _pending = [];
    private readonly Lock _pendingGate = new();
    private bool _loaded;
    /// <summary>
    /// Written only through Interlocked and read through Volatile, because failing writes run on
    /// background tasks.
    /// </summary>
    private int _persistFailures;

    /// <summary>
    /// In-memory-only store: states start at the default active point and no
    /// write-through happens.
    /// </summary>
    public CompanyLaneStore() => _logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>A store that writes every transition through to the run-queue database.</summary>
    public CompanyLaneStore(RpQueueDatabase database, ILogger<CompanyLaneStore> logger)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(logger);

        _database = database;
        _logger = logger;
    }

    /// <summary>Raised whenever any company's paused set changes, after the transition is applied.</summary>
    public event EventHandler<CompanyLaneState>? Changed;

    /// <summary>The number of lane-state write-throughs that failed.</summary>
    public int PersistFailures => Volatile.Read(ref _persistFailures);

    /// <summary>
    /// Restores the persisted pauses of every company, then writes through
    /// every company whose state changed while the load was running (RP-1725).
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (_database is null)
        {
            return;
        }

        var reader = await _database.OpenReaderAsync(cancellationToken).ConfigureAwait(false);
        await using (reader.ConfigureAwait(false))
        {
            var persisted = await CompanyLaneStateRepository.LoadAllAsync(reader, cancellationToken).ConfigureAwait(false);

            // Replay runs with persist false so rows just read are not written straight back.
            // Changed still fires when a merged pause alters a company's paused set.
            foreach (var saved in persisted)
            {
                // Each persisted pause is merged into the live state without
                // being written back.
                // A company already changed live keeps its live state.
                Exchange(saved.CompanyId, s => IsDirtyBeforeLoad(saved.CompanyId) ? s : saved.Pauses.Values.Aggregate(s, CompanyLaneStateRepository.WithPause), persist: false);
            }
        }

        // Setting _loaded and taking the dirty set happen in one gate acquisition. A transition
        // before it is in settled, and one after it sees _loaded and persists itself, so none is
        // lost or written twice.
        string[] settled;
        using (_pendingGate.EnterScope())
        {
            _loaded = true;
            settled = _dirtyBeforeLoad.ToArray();
            _dirtyBeforeLoad.Clear();
        }

        foreach (var companyId in settled)
        {
            // Each write stores the company's state at write time and uses the caller's token. A
            // failure here propagates out of LoadAsync instead of being counted.
            await PersistAsync(companyId, cancellationToken).ConfigureAwait(false);
        }
    }

    public CompanyLaneState Get(string companyId)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        return _states.GetOrAdd(companyId, id => new CompanyLaneState(id));
    }

    /// <summary>
    /// Paused is unordered; Snapshot is ordered by company id with ordinal comparison.
    /// </summary>
    public IReadOnlyList<CompanyLaneState> Paused() =>
        [.. _states.Values.Where(s => s.IsAnyPaused)];

    public IReadOnlyList<CompanyLaneState> Snapshot() =>
        [.. _states.Values.OrderBy(s => s.CompanyId, StringComparer.Ordinal)];

    /// <summary>
    /// Transitions a company's state. The transition runs through a lock-free
    /// compare-and-swap, so two concurrent transitions observe each other's
    /// result and only one's transition wins per compare — the loser re-reads
    /// and re-runs. <see cref="Changed"/> is raised exactly when the won
    /// transition actually changed the paused set, so it never fires twice.
    /// </summary>
    public CompanyLaneState Update(string companyId, Func<CompanyLaneState, CompanyLaneState> transition) =>
        Exchange(companyId, transition).After;

    /// <summary>
    /// Transitions a company's state like <see cref="Update"/> and returns both
    /// the state it replaced and the state it installed.
    /// </summary>
    public (CompanyLaneState Before, CompanyLaneState After) Exchange(
        string companyId,
        Func<CompanyLaneState, CompanyLaneState> transition) =>
        Exchange(companyId, transition, persist: true);

    /// <summary>
    /// Transitions a company's state like <see cref="Update"/>, but awaits the
    /// write-through instead of scheduling it.
    /// </summary>
    public async Task<CompanyLaneState> UpdateAsync(
        string companyId,
        Func<CompanyLaneState, CompanyLaneState> transition,
        CancellationToken cancellationToken)
    {
        // The write is awaited below instead of scheduled, so a failed write throws to this caller
        // and is not counted in PersistFailures.
        var (before, after) = Exchange(companyId, transition, persist: false);

        if (!SamePauses(before, after) && !DeferUntilLoaded(companyId))
        {
            await PersistAsync(companyId, cancellationToken).ConfigureAwait(false);
        }

        return after;
    }

    /// <summary>
    /// The transition machine: re-reads and re-runs <paramref name="transition"/>
    /// until the compare-and-swap wins, raises <see cref="Changed"/> when the
    /// paused set actually changed, and schedules the write-through unless
    /// <paramref name="persist"/> is false.
    /// </summary>
    private (CompanyLaneState Before, CompanyLaneState After) Exchange(
        string companyId,
        Func<CompanyLaneState, CompanyLaneState> transition,
        bool persist)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentNullException.ThrowIfNull(transition);

        CompanyLaneState before;
        CompanyLaneState after;
        // Under contention the transition can run several times. It must depend only on the state
        // it is given, with no side effects.
        do
        {
            before = Get(companyId);
            after = transition(before);
        }
        while (!_states.TryUpdate(companyId, after, before));

        // Only the set of pause keys is compared. A transition that changes a pause's note or time
        // but keeps the same keys neither persists nor raises Changed.
        if (!SamePauses(before, after))
        {
            if (persist)
            {
                SchedulePersist(companyId);
            }

            // Changed runs synchronously on the thread that won the swap, after the write-through
            // has been scheduled.
            Changed?.Invoke(this, after);
        }

        return (before, after);
    }

    private void SchedulePersist(string companyId)
    {
        if (_database is null || DeferUntilLoaded(companyId))
        {
            return;
        }

        // The write starts before the gate is taken; the gate only covers list bookkeeping.
        // Completed tasks are pruned on each add so the list stays short.
        var task = PersistLoggedAsync(companyId);
        using (_pendingGate.EnterScope())
        {
            _pending.RemoveAll(t => t.IsCompleted);
            _pending.Add(task);
        }
    }

    /// <summary>
    /// Fire-and-forget write with a logged catch: a failed write is counted,
    /// logged, and the pause stays in force in memory.
    /// </summary>
    private async Task PersistLoggedAsync(string companyId)
    {
        try
        {
            // A scheduled write has no caller left to cancel it, so it runs with no token.
            await PersistAsync(companyId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is SqliteException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Exception types outside this filter stay on the task and surface when FlushAsync
            // awaits it.
            Interlocked.Increment(ref _persistFailures);

            LogPersistFailed(exception.GetType().Name);
        }
    }

    private async Task PersistAsync(string companyId, CancellationToken cancellationToken)
    {
        if (_database is null)
        {
            return;
        }

        var unitOfWork = await _database.BeginAsync(cancellationToken).ConfigureAwait(false);
        await using var disposal = unitOfWork.ConfigureAwait(false);
        // The state is read when the write runs, not when it was scheduled. The row holds the
        // latest in-memory state at that moment.
        await CompanyLaneStateRepository.UpsertAsync(unitOfWork, Get(companyId), cancellationToken).ConfigureAwait(false);
        await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds a transition until <see cref="LoadAsync"/> has replayed this queue
    /// database. Once the flag is set, the persisted replay has already finished
    /// and no earlier live transition can be overwritten by that replay. The false
    /// re-check and the <c>_loaded</c> set share one gate acquisition, so a live
    /// persist can never interleave between the flag being set and the settle
    /// enumerating the set.
    /// </summary>
    private bool DeferUntilLoaded(string companyId)
    {
        using (_pendingGate.EnterScope())
        {
            if (_loaded)
            {
                return false;
            }

            _dirtyBeforeLoad.Add(companyId);
            return true;
        }
    }

    private bool IsDirtyBeforeLoad(string companyId)
    {
        using (_pendingGate.EnterScope())
        {
            return _dirtyBeforeLoad.Contains(companyId);
        }
    }

    /// <summary>
    /// Equal counts plus every key of a found in b means the two key sets are equal.
    /// </summary>
    private static bool SamePauses(CompanyLaneState a, CompanyLaneState b) =>
        a.Pauses.Count == b.Pauses.Count && a.Pauses.Keys.All(b.Pauses.ContainsKey);

    /// <summary>
    /// Records an outcome against the company's lane state: an auth-class
    /// refusal pauses the lane for configuration with a short note taken from
    /// its classification code; any other outcome clears a configuration pause.
    /// An account-scope refusal leaves the state unchanged.
    /// </summary>
    public CompanyLaneState Observe<T>(string companyId, ApiResult<T> result, DateTimeOffset nowUtc)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(result);

        // An account-scope 403 is handled by ObserveAccountScope. Here it neither pauses nor
        // clears anything.
        if (IsAccountScopeRefusal(result))
        {
            // One 403 for one account credential is one episode, tracked through
            // ObserveAccountScope; it does not move the lane.
            return Get(companyId);
        }

        // A configuration-class result pauses with its code, or "configuration_error" when the
        // code is null. Every other result, failed or not, clears only the configuration pause.
        return result.Classification.Class == Lanmedor.Core.Errors.ErrorClass.Configuration
            ? Update(companyId, s => s.PauseForConfiguration(result.Classification.Code ?? "configuration_error", nowUtc))
            : Update(companyId, s => s.ClearConfigurationPause());
    }

    /// <summary>
    /// Starts one account-scope mismatch episode for this exact queue identity
    /// and reports whether this call owns it. Repeated refusals for the same
    /// company join its open episode, while another company's episode stays
    /// independent.
    /// </summary>
    public bool ObserveAccountScope<T>(string companyId, ApiResult<T> result)
        where T : class
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentNullException.ThrowIfNull(result);

        if (IsAccountScopeRefusal(result))
        {
            // Only the first refusal for a company gets true. Later ones get false until an
            // accepted result or EndAccountScopeEpisode closes the episode.
            return _accountScopeEpisodes.TryAdd(companyId, 0);
        }

        // An accepted use of this queue identity closes its episode, so a later
        // genuine account change can start a new one.
        if (result.IsAccepted)
        {
            _accountScopeEpisodes.TryRemove(companyId, out _);
        }

        return false;
    }

    /// <summary>Closes only this company's account-scope episode.</summary>
    public void EndAccountScopeEpisode(string companyId)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        _accountScopeEpisodes.TryRemove(companyId, out _);
    }

    /// <summary>
    /// True when the service authoritatively says this queue identity's account
    /// credential is wrong: a typed 403 whose code is <c>insufficient_scope</c>.
    /// </summary>
    public static bool IsAccountScopeRefusal<T>(ApiResult<T> result)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(result);

        // All three must match. A 403 with another code, or with a different class, is handled by
        // Observe like any other result.
        return result is { HttpStatus: 403, Classification.Class: Lanmedor.Core.Errors.ErrorClass.Configuration, Classification.Code: InsufficientScopeCode };
    }

    /// <summary>Awaits every in-flight write-through. Used at engine shutdown and by tests.</summary>
    public async Task FlushAsync()
    {
        // Only writes scheduled before this snapshot are awaited. WhenAll rethrows any write that
        // failed outside the logged catch.
        Task[] pending;
        using (_pendingGate.EnterScope())
        {
            _pending.RemoveAll(t => t.IsCompleted);
            pending = _pending.ToArray();
        }

        await Task.WhenAll(pending).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposal only drains pending writes; it does not touch the database.
    /// </summary>
    public async ValueTask DisposeAsync() => await FlushAsync().ConfigureAwait(false);

    [LoggerMessage(
        EventId = 6201,
        Level = LogLevel.Error,
        Message = "Lane state write-through failed ({ExceptionType}); the pause stays in force in memory")]
    private partial void LogPersistFailed(string exceptionType);
}
