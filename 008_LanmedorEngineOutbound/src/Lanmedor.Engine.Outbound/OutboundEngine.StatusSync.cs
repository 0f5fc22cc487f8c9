using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Lanmedor.Api;
using Lanmedor.Api.Wire;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Lanes;
using Lanmedor.Core.Mapping;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Outbound;

/// <summary>
/// Status synchronization: the changes feed first (Poll-Lane-ID 'changes'),
/// then envelope polls for tracked documents, both applied to the axis
/// machines in one transaction per cycle.
/// </summary>
public sealed partial class OutboundEngine
{
    /// <summary>The core spec's two terminal end points (SCHEMA.md §3).</summary>
    private static readonly CoreTerminalSets Terminal = new();

    /// <summary>
    /// Tracking ends only when both axes reach one of their terminal states.
    /// </summary>
    private sealed class CoreTerminalSets
    {
        public HashSet<AxisState> Delivery { get; } = [AxisState.Delivered, AxisState.DeliveryError];

        public HashSet<AxisState> Tdd { get; } =
        [
            AxisState.Confirmed, AxisState.Withdrawn, AxisState.NotRequired, AxisState.Superseded, AxisState.RejectedByFs,
            AxisState.NotFiled,
        ];
    }

    /// <summary>Raised with the company id after each accepted changes page.</summary>
    public event EventHandler<ChangesPolledEventArgs>? ChangesPolled;

    /// <summary>Raised with the company id when a submission is accepted.</summary>
    public event EventHandler<string>? SubmissionAccepted;

    /// <summary>
    /// Marks a company as due for immediate changes sync (called
    /// from another thread; consumed on the engine thread).
    /// </summary>
    public void RequestChangesSync(string companyId)
    {
        // Requests are keyed by company, so repeated requests before the next step collapse into
        // one immediate cycle.
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        _changesRequested[companyId] = true;
    }

    /// <summary>
    /// The status-synchronization step: for each company not blocked and with
    /// a credential, read the changes feed first; when it completes, poll the
    /// envelopes of the company's tracked documents that are due.
    /// </summary>
    public async Task SyncStatusAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Listed once per step for all companies. Listing also ends tracking for archived rows
            // that are terminal or past the horizon.
            IReadOnlyList<OutboundItemRow> tracked = await ListTrackedAsync(cancellationToken).ConfigureAwait(false);
            foreach (Company company in _layout.Companies)
            {
                // A blocked company gets neither a changes read nor an envelope poll this step.
                if (SyncBlocked(company.CompanyId))
                {
                    continue;
                }

                // A missing credential skips the company silently here. Only the submit path
                // pauses the lane for it.
                SecretString? key = await _secrets.GetAsync(company.CompanyId, cancellationToken).ConfigureAwait(false);
                if (key is null)
                {
                    continue;
                }

                var caller = new ApiCaller(company.CompanyId, key, company.Mode);
                Dictionary<string, OutboundItemRow> mine = new(StringComparer.Ordinal);
                foreach (OutboundItemRow row in tracked.Where(r => string.Equals(r.CompanyId, company.CompanyId, StringComparison.Ordinal)))
                {
                    if (row.DocumentId is { } documentId)
                    {
                        // Add, not the indexer: a document id is expected once per company, and a
                        // repeat throws.
                        mine.Add(documentId, row);
                    }
                }

                // Envelope polls run only when the changes sync did not pause the lane for
                // configuration. A 503, a skipped interval or a quiet failure still returns true.
                if (await SyncChangesAsync(company, caller, mine, cancellationToken).ConfigureAwait(false))
                {
                    await PollEnvelopesAsync(company, caller, mine, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ScheduleStartupSync()
    {
        foreach (Company company in _layout.Companies)
        {
            // On startup the changes feed is read from its start, every tracked envelope is swept
            // once, and the due times are cleared so the first step polls immediately.
            _freshCursor.Add(company.CompanyId);
            _sweepDue.Add(company.CompanyId);
            _changesDueAt.Remove(company.CompanyId);
            _changesNotServedUntil.Remove(company.CompanyId);
        }

        // Every envelope becomes due again, regardless of the previous run.
        _lastEnvelopePoll.Clear();
    }

    /// <summary>
    /// The tracked set (SCHEMA.md §4.3): rows whose delivery and TDD axes are
    /// not both terminal, within the tracking horizon. An archived row that
    /// reached both terminal states or passed the horizon has its tracking
    /// ended; such a row not yet archived just leaves the set for now.
    /// </summary>
    private async Task<IReadOnlyList<OutboundItemRow>> ListTrackedAsync(CancellationToken cancellationToken)
    {
        DateTimeOffset now = Now();
        List<OutboundItemRow> result = [];
        List<(OutboundItemRow Row, OutboundTrackingEnd End)> ended = [];

        await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            IReadOnlyList<OutboundItemRow> accepted =
                await OutboundItemRepository.ListTrackedAsync(reader, cancellationToken).ConfigureAwait(false);
            foreach (OutboundItemRow row in accepted)
            {
                AxisStateRow? delivery = await AxisStateRepository.GetAsync(reader, row.Id, Axis.Delivery, cancellationToken)
                    .ConfigureAwait(false);
                AxisStateRow? tdd = await AxisStateRepository.GetAsync(reader, row.Id, Axis.Tdd, cancellationToken).ConfigureAwait(false);
                if (IsTerminal(delivery?.State, tdd?.State))
                {
                    // A terminal row that is not yet archived is only skipped. Its tracking ends
                    // on a later step once it is archived.
                    if (row.Status == OutboundItemStatus.Archived)
                    {
                        ended.Add((row, OutboundTrackingEnd.Terminal));
                    }

                    continue;
                }

                // The horizon counts from acceptance, or from the last update when no acceptance
                // time is stored. For example, a row accepted on day 0 with a 90-day horizon
                // leaves the set from day 90.
                if (now >= (row.AcceptedAtUtc ?? row.UpdatedAtUtc) + _options.TrackingHorizon)
                {
                    if (row.Status == OutboundItemStatus.Archived)
                    {
                        ended.Add((row, OutboundTrackingEnd.Expired));
                    }

                    continue;
                }

                result.Add(row);
            }
        }

        if (ended.Count > 0)
        {
            // All ends commit in one transaction. The log lines follow only after the commit.
            await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach ((OutboundItemRow row, OutboundTrackingEnd end) in ended)
                {
                    await OutboundItemRepository.EndTrackingAsync(unitOfWork, row.Id, end, now, cancellationToken).ConfigureAwait(false);
                }

                await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            foreach ((OutboundItemRow row, OutboundTrackingEnd end) in ended)
            {
                LogTrackingEnded(row.Id, end);
            }
        }

        return result;
    }

    /// <summary>
    /// A missing state on either axis counts as not terminal.
    /// </summary>
    private static bool IsTerminal(AxisState? delivery, AxisState? tdd)
        => delivery is { } d && Terminal.Delivery.Contains(d) && tdd is { } t && Terminal.Tdd.Contains(t);

    /// <summary>
    /// The changes sync: cursor-driven pages (paginate until hasMore=false, up
    /// to the per-round page cap), matched to tracked rows by document
    /// identifier, applied through the advance rule. A 503 is the 'Not served'
    /// state: neither success nor a lane problem. Returns false
    /// only when the lane was paused for configuration.
    /// </summary>
    private async Task<bool> SyncChangesAsync(
        Company company,
        ApiCaller caller,
        Dictionary<string, OutboundItemRow> documents,
        CancellationToken cancellationToken)
    {
        DateTimeOffset now = Now();
        // A demand bypasses the poll interval, but not the 503 recheck window below.
        bool demand = _changesRequested.TryRemove(company.CompanyId, out _);
        if (!demand && _changesDueAt.TryGetValue(company.CompanyId, out DateTimeOffset dueAt) && now < dueAt)
        {
            return true;
        }

        // Inside the not-served window nothing is called, and envelopes still run.
        if (_changesNotServedUntil.TryGetValue(company.CompanyId, out DateTimeOffset notServedUntil) && now < notServedUntil)
        {
            return true;
        }

        // The next poll is armed before the call, so a cycle that
        // fails waits its interval too.
        _changesDueAt[company.CompanyId] = now + _options.ChangesInterval;
        // Null starts the feed from its beginning. It is used for the first cycle after start,
        // when _freshCursor is consumed.
        string? cursor = null;
        if (!_freshCursor.Remove(company.CompanyId))
        {
            await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                cursor = await CompanyCursorRepository.GetAsync(reader, company.CompanyId, ChangesLane, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // This counts cursor resets within this cycle; only the first reset is allowed.
        int expiredRetries = 0;
        // The page cap bounds one cycle. The persisted cursor lets the next cycle continue where
        // this one stopped.
        for (int page = 0; page < _options.MaxChangesPagesPerRound; page++)
        {
            ApiResult<ChangesPage> result = await _api.GetOutboundChangesAsync(caller, cursor, cancellationToken).ConfigureAwait(false);
            if (result.IsNotServed)
            {
                // The window is measured from this cycle's start time.
                _changesNotServedUntil[company.CompanyId] = now + _options.ChangesNotServedRecheck;
                return true;
            }

            switch (result.Classification.Class)
            {
                case ErrorClass.Configuration:
                    await PauseLaneAsync(company.CompanyId, ConfigurationCode(result), ChangesLane, cancellationToken)
                        .ConfigureAwait(false);
                    return false;

                // Only the first invalid cursor matches this case. A second one falls to the
                // default branch, which ends the cycle without another reset.
                case ErrorClass.CursorInvalid when expiredRetries++ == 0:
                    // SCHEMA.md §4.8: an expired changes cursor resets to empty
                    // once, and the tracked set is rescanned by the envelope
                    // sweep rather than by paging history.
                    await PersistCursorAsync(company.CompanyId, null, cancellationToken).ConfigureAwait(false);
                    cursor = null;
                    _sweepDue.Add(company.CompanyId);
                    // The reset spends one page of the cap.
                    continue;

                default:
                    // Any other unaccepted answer ends the cycle quietly. The next poll is already
                    // armed.
                    if (!result.IsAccepted || result.Value is not { } changes)
                    {
                        return true;
                    }

                    // A served page clears a configuration pause on the changes route.
                    await RouteSucceededAsync(company.CompanyId, ChangesLane, cancellationToken).ConfigureAwait(false);
                    ChangesPolled?.Invoke(this, new ChangesPolledEventArgs(company.CompanyId, changes.StreamAvailable ?? false));
                    List<(OutboundItemRow, EnvelopeSnapshot, string?)> observations = [];
                    foreach (ChangeItem item in changes.Items ?? [])
                    {
                        // Changes for documents not tracked by this company are skipped, but the
                        // cursor still moves past them.
                        if (item.DocumentId is not null
                            && documents.TryGetValue(item.DocumentId, out OutboundItemRow? row))
                        {
                            observations.Add((row, new OutboundEnvelope { Invoice = item.Document }.ToSnapshot(),
                                item.Document?.InvoiceUuid));
                        }
                    }

                    // The cursor is stored in the same transaction as the observations it covered.
                    await ApplyObservationsAsync(observations, company.CompanyId, changes.Cursor, cancellationToken)
                        .ConfigureAwait(false);
                    cursor = changes.Cursor;
                    // A missing HasMore counts as the last page.
                    if (changes.HasMore != true)
                    {
                        return true;
                    }

                    continue;
            }
        }

        return true;
    }

    private bool SyncBlocked(string companyId)
    {
        CompanyLaneState state = Lanes.Get(companyId);
        // Mode-mismatch and identity-breaker pauses block status sync outright.
        if (state.Pauses.ContainsKey(PauseReason.ModeMismatch) || state.Pauses.ContainsKey(PauseReason.IdentityBreaker))
        {
            return true;
        }

        // A configuration pause blocks only on the changes or envelope route, or on no recorded
        // route, and only while no probe is due. A pause on the submit or key route leaves status
        // sync running.
        return state.Pauses.TryGetValue(PauseReason.OutboundConfiguration, out LanePause? pause)
            && pause.Route is null or ChangesLane or "envelope"
            && !ProbeDue(companyId, ChangesLane, "envelope");
    }

    /// <summary>
    /// The envelope polls: each tracked document's envelope is read at most
    /// once per interval (one minute per nine tracked documents, at least the
    /// configured minimum), all of them when a sweep is due. The newest
    /// observation wins, so reorder and duplicate delivery stay neutralized.
    /// </summary>
    private async Task PollEnvelopesAsync(
        Company company,
        ApiCaller caller,
        Dictionary<string, OutboundItemRow> documents,
        CancellationToken cancellationToken)
    {
        bool sweep = _sweepDue.Remove(company.CompanyId);
        // The interval grows one minute per nine documents, rounded up. For example, 20 documents
        // give ceil(20/9) = 3 minutes. The configured minimum applies when larger, which includes
        // 0 documents.
        int minutes = (int)Math.Ceiling(documents.Count / 9d);
        TimeSpan interval = TimeSpan.FromMinutes(minutes) > _options.EnvelopeMinInterval
            ? TimeSpan.FromMinutes(minutes)
            : _options.EnvelopeMinInterval;
        // Deterministic order (the injected clock makes this reviewable).
        foreach ((string documentId, OutboundItemRow row) in documents.OrderBy(p => p.Value.Id))
        {
            // The time is read per document, so each interval is measured from that document's own
            // call.
            DateTimeOffset now = Now();
            if (!sweep && _lastEnvelopePoll.TryGetValue(row.Id, out DateTimeOffset previous) && now - previous < interval)
            {
                continue;
            }

            ApiResult<OutboundEnvelope> result = await _api.GetEnvelopeAsync(caller, documentId, cancellationToken).ConfigureAwait(false);
            // Recorded whatever the answer, so a failing envelope also waits a full interval.
            _lastEnvelopePoll[row.Id] = now;
            if (result.Classification.Class == ErrorClass.Configuration)
            {
                string code = ConfigurationCode(result);
                await PauseLaneAsync(company.CompanyId, code, "envelope", cancellationToken).ConfigureAwait(false);
                // One configuration answer stops the remaining envelopes for this step.
                return;
            }

            // Other failed answers are ignored until the document is next due.
            if (result.IsAccepted && result.Value is { } envelope)
            {
                await RouteSucceededAsync(company.CompanyId, "envelope", cancellationToken).ConfigureAwait(false);
                await ApplyObservationsAsync(
                    [(row, envelope.ToSnapshot(), envelope.Invoice?.InvoiceUuid)],
                    company.CompanyId,
                    null,
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// One committed transaction per cycle: the invoice UUID bound from the
    /// observation, the mapped progress with status_outbox rows for only
    /// committed changes, the ended tracking, any breaker pause (its alert
    /// raised after commit), and the cursor — moved only after the batch is
    /// consumed.
    /// </summary>
    private async Task ApplyObservationsAsync(
        IReadOnlyList<(OutboundItemRow Row, EnvelopeSnapshot Snapshot, string? InvoiceUuid)> observations,
        string companyId,
        string? cursor,
        CancellationToken cancellationToken)
    {
        // Read current progress for every observation before opening the
        // write transaction, so no read is interleaved inside it.
        Dictionary<(long, Axis), AxisProgress?> progress = [];
        // All reads finish before the transaction opens. A row observed twice is read once.
        foreach ((OutboundItemRow row, _, _) in observations)
        {
            foreach (Axis axis in new[] { Axis.Validation, Axis.Delivery, Axis.Tdd })
            {
                if (!progress.ContainsKey((row.Id, axis)))
                {
                    progress[(row.Id, axis)] =
                        await ReadProgressAsync(row.Id, axis, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        var breakerCodes = new List<string>();
        bool laneChanged = false;
        bool breakerCommitted = false;
        List<long> ended = [];
        try
        {
            await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
            {
                Dictionary<long, OutboundItemRow> rowsById = [];
                foreach ((OutboundItemRow row, EnvelopeSnapshot snapshot, string? invoiceUuid) in observations)
                {
                    // A second observation of the same row starts from the copy updated by the
                    // first, so the UUID is not set twice.
                    OutboundItemRow current = rowsById.GetValueOrDefault(row.Id, row);
                    // The UUID is bound only once, and an unparsable value is ignored. It is
                    // stored in the "D" format, for example xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
                    if (current.InvoiceUuid is null && Guid.TryParse(invoiceUuid, out Guid uuid))
                    {
                        await OutboundItemRepository.SetInvoiceUuidAsync(unitOfWork, current.Id, uuid.ToString("D"), Now(),
                            cancellationToken).ConfigureAwait(false);
                        current = current with { InvoiceUuid = uuid.ToString("D") };
                    }

                    rowsById[current.Id] = current;
                    bool changed = false;
                    foreach (AxisObservation observation in StateMapper.MapEnvelope(snapshot))
                    {
                        (long, Axis) key = (current.Id, observation.Axis);
                        AxisProgress? before = progress[key];
                        // The progress map is updated in place, so a later observation of the same
                        // row compares against the newest state.
                        progress[key] = await EmitIfChangedAsync(unitOfWork, current, progress[key], observation,
                            current.DocumentId, cancellationToken).ConfigureAwait(false);
                        changed |= progress[key] != before;
                    }

                    // The breaker trips only when the observation changed some axis, so
                    // re-observing an old failure does not trip it again.
                    if (changed && StateMapper.TripsIdentityBreaker(snapshot) && BreakerCode(snapshot) is { } breakerCode)
                    {
                        breakerCodes.Add(breakerCode);
                    }

                    // The ended list keeps a row observed twice from ending twice. Only rows the
                    // repository reports as newly ended are listed.
                    if (IsTerminal(progress[(current.Id, Axis.Delivery)]?.State, progress[(current.Id, Axis.Tdd)]?.State)
                        && !ended.Contains(current.Id)
                        && await OutboundItemRepository.EndTrackingAsync(unitOfWork, current.Id, OutboundTrackingEnd.Terminal,
                            Now(), cancellationToken).ConfigureAwait(false))
                    {
                        ended.Add(current.Id);
                    }
                }

                if (breakerCodes.Count > 0)
                {
                    // Every breaker trip in one poll transaction —
                    // one dominant operator cause, one alert.
                    DateTimeOffset now = Now();
                    // The in-memory lane changes before the commit. laneChanged records that.
                    laneChanged = Lanes.Update(companyId, s => breakerCodes.Aggregate(s, (state, code) => state.TripBreaker(code, now)));
                    await CompanyLaneStateRepository.UpsertAsync(unitOfWork, Lanes.Get(companyId), cancellationToken).ConfigureAwait(false);
                }

                if (cursor is not null)
                {
                    await CompanyCursorRepository.SetAsync(unitOfWork, companyId, ChangesLane, cursor, Now(), cancellationToken)
                        .ConfigureAwait(false);
                    // A hard stop here leaves the cursor and observations uncommitted, so the same
                    // page is read again.
                    _crash.Hit("outbound.before-feed-commit");
                }

                await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
                breakerCommitted = true;
            }
        }
        finally
        {
            // The exception still propagates after this alert. A cancelled token is not used, so
            // the alert can still be sent.
            if (laneChanged && !breakerCommitted)
            {
                // The in-memory pause already stands: raise its alert even
                // though the transaction did not commit.
                await RaisePauseAlertAsync(breakerCodes[0], companyId, CancellationToken.None).ConfigureAwait(false);
            }
        }

        if (breakerCodes.Count > 0)
        {
            _crash.Hit("outbound.after-breaker-trip-commit");
        }

        if (laneChanged)
        {
            // After a commit, the alert is raised here, once for the whole batch, using the first
            // breaker code.
            await RaisePauseAlertAsync(breakerCodes[0], companyId, cancellationToken).ConfigureAwait(false);
        }

        foreach (long endedId in ended)
        {
            LogTrackingEnded(endedId, OutboundTrackingEnd.Terminal);
        }
    }

    /// <summary>
    /// A null cursor clears the stored one, so the next read starts from the feed's beginning.
    /// </summary>
    private async Task PersistCursorAsync(string companyId, string? cursor, CancellationToken cancellationToken)
    {
        await using RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false);
        await CompanyCursorRepository.SetAsync(unitOfWork, companyId, ChangesLane, cursor, Now(), cancellationToken)
            .ConfigureAwait(false);
        await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The phases are checked in this fixed order. The first failed phase with a breaker code wins.
    /// </summary>
    private static string? BreakerCode(EnvelopeSnapshot snapshot)
        => new[] { snapshot.Validation, snapshot.Identifiers, snapshot.DuplicateCheck, snapshot.PeppolDelivery, snapshot.Mls }
            .Select(p => p is { Status: PhaseStatus.Failed, Detail: { } code } && ErrorClassifier.TripsIdentityBreaker(code) ? code : null)
            .FirstOrDefault(c => c is not null);
}
