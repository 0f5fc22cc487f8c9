using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Lanmedor.Api;
using Lanmedor.Api.Wire;
using Lanmedor.Core;
using Lanmedor.Core.Deadline;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Identity;
using Lanmedor.Core.Lanes;
using Lanmedor.Core.Mapping;
using Lanmedor.Core.Naming;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using Rp.Xml;

namespace Lanmedor.Engine.Outbound;

public sealed partial class OutboundEngine : IDisposable
{
    private readonly RpQueueDatabase _db;
    private readonly FileContractLayout _layout;
    // The owned-paths guard (ADR-0002): confinement above the layout roots,
    // delegating file traffic to the base it decorates. Built per instance.
    private readonly IRpFileSystem _fs;
    private readonly RpApiClient _api;
    private readonly ISecretStore _secrets;
    private readonly INotifier _notifier;
    private readonly TimeProvider _clock;
    private readonly ILogger<OutboundEngine> _logger;
    private readonly ICrashPoints _crash;
    private readonly OutboundEngineOptions _options;
    private readonly RetryPolicy _retry;
    private readonly OutboundPickup _pickup;
    private readonly ClaimService _claims;
    private readonly PreSendChecker _checker;
    // The access-mode adapter; null when the access policy is
    // out of scope for this engine context (tests, tools).
    private readonly IOutboundOwnerCheck? _ownerCheck;
    private readonly OutboundArchiver _archiver;
    private readonly StatusFileWriter _statusWriter;
    private readonly DeadlineCalculator _deadline;
    private readonly ConfigurationProbeSchedule _probes;
    /// <summary>
    /// Round-local latch: the hold condition started this
    /// round and its warning has not been delivered yet.
    /// </summary>
    private bool _claimsHeld;

    // The code recorded for a transient answer that carried none.
    private const string TransientFallbackCode = "transient";

    // The cursor lane of the changes feed.
    public const string ChangesLane = "changes";

    // One step at a time: every public round step takes the gate.
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Claims the archive commit did not finish: kept so the next round
    // retries rather than waiting for a restart.
    private readonly Dictionary<string, ClaimedItem> _unresolved = new(StringComparer.Ordinal);

    // Complete bytes parked for the queue insert (claim id).
    private readonly Dictionary<string, ClaimedItem> _xmlPending = new(StringComparer.Ordinal);

    // The faults of the last round that carried any, compared by two rounds'
    // sets.
    private readonly HashSet<(string?, string?, string)> _reportedFaults = [];

    // Claims whose archive plan was refused, kept in memory for the
    // run so the alert is raised once, not once per round.
    private readonly ConcurrentDictionary<string, byte> _refusedPlans = new(StringComparer.Ordinal);

    // The parsed issue date per queue id: read from the claim XML
    // the first time the item's deadlines are watched.
    private readonly Dictionary<long, DateOnly?> _issueDates = [];

    // Per-company changes poll cadence and 503 backoff.
    private readonly Dictionary<string, DateTimeOffset> _changesDueAt = new(StringComparer.Ordinal);
    /// <summary>
    /// When set, this holds the end of the company's 503 window; within it no changes call is made.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _changesNotServedUntil = new(StringComparer.Ordinal);

    // Startup reads the changes feed from its start and sweeps every tracked
    // envelope once per company.
    private readonly HashSet<string> _freshCursor = new(StringComparer.Ordinal);
    /// <summary>
    /// Consumed by the next PollEnvelopesAsync for the company, which then polls every document.
    /// </summary>
    private readonly HashSet<string> _sweepDue = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by queue row id, and cleared at startup so every envelope is due once.
    /// </summary>
    private readonly Dictionary<long, DateTimeOffset> _lastEnvelopePoll = [];

    // Set from another thread; consumed on the engine
    // thread, so two requests for the same company trigger one immediate
    // changes cycle.
    private readonly ConcurrentDictionary<string, bool> _changesRequested =
        new(StringComparer.Ordinal);

    public OutboundEngine(
        RpQueueDatabase queue,
        FileContractLayout layout,
        IRpFileSystem fileSystem,
        RpApiClient api,
        ISecretStore secrets,
        INotifier notifier,
        OutboundLaneRegistry lanes,
        TimeProvider clock,
        ILogger<OutboundEngine> logger,
        OutboundEngineOptions? options = null,
        ICrashPoints? crashPoints = null,
        IOutboundOwnerCheck? ownerCheck = null)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(lanes);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(logger);

        // Options are validated before anything is built from them.
        _options = options ?? new OutboundEngineOptions();
        _options.Validate();
        _db = queue;
        _layout = layout;
        // ADR-0002 §1/§3: the owned-paths gate above the chosen base, over the
        // layout root and the data root.
        _fs = ReparseGuardedFileSystem.Over(fileSystem, layout.Root, layout.DataRoot);
        _api = api;
        _secrets = secrets;
        _notifier = notifier;
        Lanes = lanes;
        _clock = clock;
        _logger = logger;
        // Without crash points, every seam is a no-op.
        _crash = crashPoints ?? NoCrashPoints.Instance;
        _retry = new RetryPolicy(_options.RetryCap);
        _probes = new ConfigurationProbeSchedule(_options.ConfigurationProbeInitialDelay, _options.ConfigurationProbeMaxDelay);
        _claims = new ClaimService(layout, _fs, _crash);
        _pickup = new OutboundPickup(new OutboundScanner(layout, _fs, clock), _claims);
        _checker = new PreSendChecker(layout, _fs, ownerCheck);
        _ownerCheck = ownerCheck;
        _archiver = new OutboundArchiver(layout, _fs, _crash);
        _statusWriter = new StatusFileWriter(layout, _fs);
        _deadline = new DeadlineCalculator(clock, layout.Zone);
    }

    /// <summary>
    /// The per-company scheduling truth; later slices read it, only this engine
    /// writes (it records the route answers).
    /// </summary>
    public OutboundLaneRegistry Lanes { get; }

    /// <summary>
    /// Startup: restore the pauses, finish the accepted rows whose archive did
    /// not complete before the restart, recover in-flight claims, remove
    /// orphan plan files, and schedule the startup status sync.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<OutboundItemRow> accepted;
            await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                // Pauses are restored only when the registry asks. The durable lane state is
                // otherwise left unread.
                if (Lanes.RequiresPauseRestoreAtStart)
                {
                    foreach (CompanyLaneState state in await CompanyLaneStateRepository.LoadAllAsync(reader, cancellationToken)
                        .ConfigureAwait(false))
                    {
                        Lanes.Restore(state);
                    }
                }

                accepted =
                    await OutboundItemRepository.ListAcceptedNotArchivedAsync(reader, cancellationToken).ConfigureAwait(false);
            }

            // These rows finish before claim recovery runs, so the recovery scan sees the work
            // directory after their moves.
            foreach (OutboundItemRow row in accepted)
            {
                await TryItemStepAsync(async () =>
                {
                    await FinishAcceptedAsync(row, cancellationToken).ConfigureAwait(false);
                    return true;
                }).ConfigureAwait(false);
            }

            ClaimRecovery recovery = await _claims.RecoverAsync(cancellationToken).ConfigureAwait(false);

            IReadOnlyList<OutboundItemRow> open;
            await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                open = await OutboundItemRepository.ListOpenAsync(reader, cancellationToken).ConfigureAwait(false);
            }

            // Recovered claims that already have a queue row are skipped; their rows drive them
            // forward.
            HashSet<string> queued = open.Select(r => r.ClaimId).ToHashSet(StringComparer.Ordinal);
            foreach (ClaimedItem item in recovery.Items.Where(i => !queued.Contains(i.ClaimId)))
            {
                _unresolved[item.ClaimId] = item;
            }

            foreach (FileDiagnostic diagnostic in recovery.Problems)
            {
                LogFileDiagnostic(diagnostic.Code);
            }

            // Orphan plan state is removed after recovery, once the surviving claim dirs are
            // known.
            RemoveCompletedPlanFolders();
            ScheduleStartupSync();
        }
        finally
        {
            _gate.Release();
        }

        // Called after the gate is released, because SyncStatusAsync takes the same non-reentrant
        // gate.
        await SyncStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One claim round: pick up, submit what is due, sync status, watch
    /// deadlines, and drain the status outbox.
    /// </summary>
    public async Task RunRoundAsync(CancellationToken cancellationToken)
    {
        // The order matters. New claims are queued before submission, and status is synced before
        // deadlines and the outbox drain use it.
        await PickUpAsync(cancellationToken).ConfigureAwait(false);
        await SubmitDueAsync(cancellationToken).ConfigureAwait(false);
        await SyncStatusAsync(cancellationToken).ConfigureAwait(false);
        await WatchDeadlinesAsync(cancellationToken).ConfigureAwait(false);
        await DrainStatusOutboxAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The round loop: start, then one round per scheduler tick until
    /// cancellation ends it.
    /// </summary>
    public async Task RunAsync(ScanScheduler scheduler, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        await StartAsync(cancellationToken).ConfigureAwait(false);
        while (!cancellationToken.IsCancellationRequested)
        {
            await RunRoundAsync(cancellationToken).ConfigureAwait(false);
            await scheduler.WaitForNextScanAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// All engine time comes from the injected clock, so tests can drive intervals and deadlines.
    /// </summary>
    private DateTimeOffset Now() => _clock.GetUtcNow();

    private Company? CompanyById(string companyId)
        => _layout.Companies.FirstOrDefault(c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal));

    private string ClaimDirectoryOf(string claimId) => FileNaming.JoinUnderRoot(_layout.WorkDirectory, claimId);

    /// <summary>A confinement violation trips the breaker of the branch's company.</summary>
    private async Task PauseForUncViolationAsync(ErpBranch? branch, CancellationToken cancellationToken)
    {
        // With no branch, or a branch that maps to no company, there is no breaker to trip.
        if (branch is null)
        {
            return;
        }

        string? companyId = _layout.CompanyFor(branch.Module, branch.Dic)?.CompanyId;
        if (companyId is null)
        {
            return;
        }

        await PauseAsync(
                companyId,
                state => state.TripBreaker("unc_confinement_violation", Now()),
                "unc_confinement_violation",
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task AlertAsync(string code, string? companyId, AlertSeverity severity, CancellationToken cancellationToken)
    {
        LogAlert(code, severity);
        await _notifier.NotifyAsync(new RpAlert(code, companyId, severity), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one item's step; a refused archive plan or a classified file fault
    /// stops only this item, which is retried next round (ADR-0011).
    /// </summary>
    private async Task<bool> TryItemStepAsync(Func<Task<bool>> step)
    {
        // Only these two exception kinds are absorbed. Any other exception propagates and ends the
        // whole step for the remaining items.
        try
        {
            return await step().ConfigureAwait(false);
        }
        catch (ArchivePlanRefusedException)
        {
            // A refused plan was already alerted by PlanRefusedAsync; the item is retried next
            // round.
            return false;
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out FileFaultKind kind))
        {
            LogItemFault(FileFaultClassifier.Code(kind));
            return false;
        }
    }
}
