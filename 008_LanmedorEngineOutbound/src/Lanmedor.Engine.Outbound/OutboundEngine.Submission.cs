using Microsoft.Data.Sqlite;
using Lanmedor.Api;
using Lanmedor.Api.Wire;
using Lanmedor.Core;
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

public sealed partial class OutboundEngine
{
    /// <summary>
    /// Submits every Pending/Submitting row, and every retry-pending row whose
    /// retry time is due, in id order per company. The same persisted key is
    /// used on a retry, so a response loss can never mint a second document.
    /// Companies run in parallel up to MaxInFlight; a company's rows go one at
    /// a time, and a paused company only sends when its probe is due.
    /// </summary>
    public async Task SubmitDueAsync(CancellationToken cancellationToken)
    {
        // One submission step at a time, although companies run in parallel inside it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<OutboundItemRow> open;
            await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                open = await OutboundItemRepository.ListOpenAsync(reader, cancellationToken).ConfigureAwait(false);
            }

            // Accepted rows whose archive did not finish are driven forward first.
            foreach (OutboundItemRow row in open.Where(r => r.Status == OutboundItemStatus.Accepted))
            {
                await TryItemStepAsync(async () =>
                {
                    await FinishAcceptedAsync(row, cancellationToken).ConfigureAwait(false);
                    return true;
                }).ConfigureAwait(false);
            }

            DateTimeOffset now = Now();
            // A null NextAttemptAtUtc compares false against now, so such a retry-pending row is
            // not selected.
            List<List<OutboundItemRow>> byCompany = open
                .Where(r => r.Status is OutboundItemStatus.Claimed or OutboundItemStatus.Submitting
                    || (r.Status == OutboundItemStatus.RetryPending && r.NextAttemptAtUtc <= now))
                .GroupBy(r => r.CompanyId, StringComparer.Ordinal)
                .Select(g => g.OrderBy(r => r.Id).ToList())
                .ToList();

            // MaxInFlight bounds companies running at once, not rows. Within a company, rows go
            // one after another.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = _options.MaxInFlight,
                CancellationToken = cancellationToken,
            };
            await Parallel.ForEachAsync(byCompany, options, async (rows, token) =>
            {
                // A paused company sends one probe when it is due; if the lane
                // is still paused afterwards, its remaining rows wait.
                foreach (OutboundItemRow row in rows)
                {
                    bool probing = false;
                    if (Lanes.Get(row.CompanyId).IsOutboundPaused)
                    {
                        if (!ProbeDue(row.CompanyId, "submit", "key"))
                        {
                            // The company stops here for this step, and all its later rows wait.
                            return;
                        }

                        probing = true;
                    }

                    await TryItemStepAsync(() => SubmitOneAsync(row, token)).ConfigureAwait(false);
                    // A probe that left the lane paused ends the company's turn. A probe that
                    // cleared the pause lets the remaining rows follow.
                    if (probing && Lanes.Get(row.CompanyId).IsOutboundPaused)
                    {
                        return;
                    }
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true when the submission step ran to an answer (or failed the
    /// item); false when it should wait for a later round (company not
    /// configured, no credential).
    /// </summary>
    private async Task<bool> SubmitOneAsync(OutboundItemRow row, CancellationToken cancellationToken)
    {
        Company? company = CompanyById(row.CompanyId);
        // Returning false leaves the row untouched; it is tried again next round.
        if (company is null)
        {
            LogCompanyNotConfigured(row.Id);
            return false;
        }

        SecretString? key = await _secrets.GetAsync(row.CompanyId, cancellationToken).ConfigureAwait(false);
        if (key is null)
        {
            // A missing credential pauses the lane on the key route, so ProbeDue with "key" lets a
            // later round recheck.
            await PauseLaneAsync(row.CompanyId, "missing_integration_credential", "key", cancellationToken)
                .ConfigureAwait(false);
            return false;
        }

        // A credential being present counts as the key route answering, and clears a pause held on
        // that route.
        await RouteSucceededAsync(row.CompanyId, "key", cancellationToken).ConfigureAwait(false);
        string xmlPath = FileNaming.JoinUnderRoot(ClaimDirectoryOf(row.ClaimId), row.XmlFileName);
        // The bytes are read again from the claim dir on every attempt rather than held in memory.
        byte[] xml = await _fs
            .ReadAllBytesAsync(xmlPath, SafeXml.MaxBytes, cancellationToken).ConfigureAwait(false);

        // The bytes must still match the key they were queued under.
        if (!string.Equals(IdempotencyKey.Compute(row.CompanyId, xml), row.IdempotencyKey, StringComparison.Ordinal))
        {
            // Changed bytes are never sent. The row fails and moves to ERROR.
            await FailAsync(row, "xml_sha256_mismatch", cancellationToken).ConfigureAwait(false);
            await AlertAsync("xml_sha256_mismatch", row.CompanyId, AlertSeverity.Warning, cancellationToken)
                .ConfigureAwait(false);

            return true;
        }

        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            // Submitting is committed before the call. A crash after it reselects the row, which
            // is resent with the same key.
            await OutboundItemRepository.SetSubmittingAsync(unitOfWork, row.Id, Now(), cancellationToken).ConfigureAwait(false);
            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Hard-stop seam (ADR-0009 §4.3): the Submitting commit landed, the call not yet made.
        _crash.Hit("outbound.before-submit");
        ApiResult<SubmitAnswer> result;
        await using (var body = new MemoryStream(xml, writable: false))
        {
            // The persisted key travels with every attempt, so a lost answer cannot create a
            // second document.
            result = await _api
                .SubmitInvoiceAsync(new ApiCaller(row.CompanyId, key, company.Mode), body, row.IdempotencyKey, cancellationToken)
                .ConfigureAwait(false);
        }

        _crash.Hit("outbound.after-submit-answer");
        LogSubmitAnswer(row.Id, result.Classification.Class, result.HttpStatus ?? 0);
        await HandleSubmitAnswerAsync(row, company, result, cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task HandleSubmitAnswerAsync(
        OutboundItemRow row,
        Company company,
        ApiResult<SubmitAnswer> result,
        CancellationToken cancellationToken)
    {
        DateTimeOffset now = Now();

        // The local send-rate cap tripped: nothing was sent (OD-3); wait the
        // window out without touching the retry tally.
        if (result.IsLocalThrottle)
        {
            // Deferred with the stored attempt count, so local throttling never uses up retries.
            // Without Retry-After, the first backoff step is used.
            await DeferAsync(row, now + (result.RetryAfter ?? RetryPolicy.Backoff(1)), "rate_limited", cancellationToken)
                .ConfigureAwait(false);

            return;
        }

        Classification classification = result.Classification;
        // A transient answer also proves the route reachable. Only configuration answers keep a
        // route paused.
        if (classification.Class is ErrorClass.Accepted or ErrorClass.Transient)
        {
            await RouteSucceededAsync(company.CompanyId, "submit", cancellationToken).ConfigureAwait(false);
        }

        if (classification.Class == ErrorClass.Accepted)
        {
            if (result.Value is { } answer)
            {
                // SCHEMA.md §14 / OD-4 single-mode rule: a changed mode echo
                // pauses the company's sends until reconfiguration.
                if (!LaneModeRule.AcceptedModeMatches(company.Mode, answer.Mode))
                {
                    await PauseAsync(
                            company.CompanyId,
                            state => state.PauseForModeMismatch(now),
                            "mode_mismatch",
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Deferred with no delay. The paused lane, not the time, holds the row.
                    await DeferAsync(row, now, "mode_mismatch", cancellationToken).ConfigureAwait(false);
                    return;
                }

                // A 2xx whose key echo mismatches the attempted key is an
                // integrity failure (OD-4), not an acknowledgement:
                // fail closed and recheck instead of accepting.
                if (RpApiClient.CheckEcho(answer, row.IdempotencyKey) == IdempotencyEcho.Mismatch)
                {
                    await DeferAsync(row, now + _options.EchoMismatchRecheck, "idempotency_echo_mismatch", cancellationToken)
                        .ConfigureAwait(false);

                    await AlertAsync("idempotency_echo_mismatch", company.CompanyId, AlertSeverity.Warning,
                        cancellationToken).ConfigureAwait(false);

                    return;
                }
            }

            // An error answer that names an existing document counts as an acceptance of that
            // document. The id must parse as a GUID.
            string? documentId = result.Value?.DocumentId ?? result.Error?.ExistingDocumentId;
            if (documentId is not null && Guid.TryParse(documentId, out _))
            {
                await AcceptAsync(row, documentId, cancellationToken).ConfigureAwait(false);
                return;
            }

            // An "accepted" without a usable documentId is an undefined
            // answer rather than a usable one: keep the documented code.
            classification = new Classification(ErrorClass.Permanent, "unexpected_response", true);
        }

        // The service's identity words are documented and trip the identity
        // breaker; every other word stays on the ordinary path.
        if (ErrorClassifier.TripsIdentityBreaker(classification.Code) && classification.Code is { } identityCode)
        {
            // The breaker trips, and the answer still goes through the retry decision below.
            await PauseAsync(company.CompanyId, state => state.TripBreaker(identityCode, now), identityCode, cancellationToken)
                .ConfigureAwait(false);
        }

        // Anything the classification does not name is treated as permanent
        // (SCHEMA.md §8: unknown → permanent and loud).
        ErrorClass cls = classification.Class is ErrorClass.Transient or ErrorClass.Permanent or ErrorClass.Configuration
            ? classification.Class
            : ErrorClass.Permanent;

        // The attempt count is read from the row as loaded at the start of the step.
        switch (_retry.Decide(cls, row.TransientAttempts, result.RetryAfter))
        {
            case RetryDecision { Action: RetryAction.RetryLater } retry:
                await RecordTransientAsync(row, retry, classification.Code ?? TransientFallbackCode, cancellationToken)
                    .ConfigureAwait(false);

                break;

            case RetryDecision { Action: RetryAction.MoveToError } exhaust:
            {
                // The exhaustion code wins when present. Otherwise the classification's code is
                // used.
                string code = exhaust.ReasonCode ?? classification.Code!;
                await FailAsync(row, code, cancellationToken, exhaust.TransientAttempts).ConfigureAwait(false);
                if (exhaust.ReasonCode is { } transientCode)
                {
                    // Only an exhausted retry alerts; a direct permanent failure does not.
                    await AlertAsync(transientCode, row.CompanyId, AlertSeverity.Warning, cancellationToken).ConfigureAwait(false);
                }

                break;
            }

            case RetryDecision { Action: RetryAction.PauseCompany }:
            {
                string pauseCode = ConfigurationCode(result);
                await PauseLaneAsync(company.CompanyId, pauseCode, "submit", cancellationToken).ConfigureAwait(false);
                // Deferred with no delay, so the row waits behind the pause rather than a timer.
                await DeferAsync(row, now, pauseCode, cancellationToken).ConfigureAwait(false);
                break;
            }

            default:
                throw new InvalidOperationException("A submit answer resolved to no retry action.");
        }
    }

    private async Task DeferAsync(OutboundItemRow row, DateTimeOffset notBeforeUtc, string code, CancellationToken cancellationToken)
    {
        await using RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false);
        // The attempt count is written back unchanged.
        await OutboundItemRepository.RecordRetryPendingAsync(unitOfWork, row.Id, row.TransientAttempts, notBeforeUtc, code, Now(),
            cancellationToken).ConfigureAwait(false);
        await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task RecordTransientAsync(OutboundItemRow row, RetryDecision retry, string code, CancellationToken cancellationToken)
    {
        // Read before the transaction opens, as in ApplyObservationsAsync.
        AxisProgress? current = await ReadProgressAsync(row.Id, Axis.Submit, cancellationToken).ConfigureAwait(false);
        DateTimeOffset now = Now();
        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            await OutboundItemRepository.RecordRetryPendingAsync(unitOfWork, row.Id, retry.TransientAttempts, now + retry.Delay, code,
                now, cancellationToken).ConfigureAwait(false);
            await EmitIfChangedAsync(unitOfWork, row, current, new AxisObservation(Axis.Submit, AxisState.RetryPending, code),
                row.DocumentId, cancellationToken).ConfigureAwait(false);

            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task FailAsync(OutboundItemRow row, string code, CancellationToken cancellationToken, int? transientAttempts = null)
    {
        AxisProgress? current = await ReadProgressAsync(row.Id, Axis.Submit, cancellationToken).ConfigureAwait(false);
        DateTimeOffset now = Now();
        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            // The final attempt count is stored before the move to ERROR, and only when it
            // differs.
            if (transientAttempts is { } attempts && attempts != row.TransientAttempts)
            {
                await OutboundItemRepository.RecordRetryPendingAsync(unitOfWork, row.Id, attempts, now, code, now, cancellationToken)
                    .ConfigureAwait(false);
            }

            await OutboundItemRepository.MoveToErrorAsync(unitOfWork, row.Id, code, now, cancellationToken).ConfigureAwait(false);
            await EmitIfChangedAsync(unitOfWork, row, current, new AxisObservation(Axis.Submit, AxisState.Rejected, code),
                row.DocumentId, cancellationToken).ConfigureAwait(false);

            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        LogMovedToError(row.Id, code ?? "none");
        // The files move only after the error state commits, so the files never lead the row.
        await FinishMoveAsync(row, MasterFolder.Error, cancellationToken).ConfigureAwait(false);
    }

    private async Task AcceptAsync(OutboundItemRow row, string documentId, CancellationToken cancellationToken)
    {
        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            // The document id commits alone, before any file moves.
            await OutboundItemRepository.SetDocumentIdAsync(unitOfWork, row.Id, documentId, Now(), cancellationToken)
                .ConfigureAwait(false);

            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // After a stop here, the row holds its document id, and StartAsync or the next submission
        // step finishes it through FinishAcceptedAsync.
        _crash.Hit("outbound.after-document-id-commit");

        SubmissionAccepted?.Invoke(this, row.CompanyId);

        await FinishAcceptedAsync(row with { DocumentId = documentId, Status = OutboundItemStatus.Accepted }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The ACCEPTED landing (also the restart re-drive source): move the
    /// claim's files into the accepted folder, then commit the archived state
    /// together with the submit → Accepted status-outbox row, so no status is
    /// stated before the files are in place.
    /// </summary>
    private async Task FinishAcceptedAsync(OutboundItemRow row, CancellationToken cancellationToken)
    {
        // The files move first, and the status follows, so no status is stated before the files
        // are in place.
        await FinishMoveAsync(row, MasterFolder.Sent, cancellationToken).ConfigureAwait(false);
        // An archived row only needs its move finished. Its status row was committed together with
        // the archive mark.
        if (row.Status == OutboundItemStatus.Archived)
        {
            return;
        }

        _crash.Hit("outbound.before-archive-commit");
        AxisProgress? current = await ReadProgressAsync(row.Id, Axis.Submit, cancellationToken).ConfigureAwait(false);
        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            await OutboundItemRepository.MarkArchivedAsync(unitOfWork, row.Id, Now(), cancellationToken).ConfigureAwait(false);
            // The archive mark and the Accepted event commit together or not at all.
            await EmitIfChangedAsync(unitOfWork, row, current, new AxisObservation(Axis.Submit, AxisState.AcceptedByBelberia),
                row.DocumentId, cancellationToken).ConfigureAwait(false);

            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        LogArchived(row.Id);
    }

    /// <summary>
    /// Folder-final sequence: resumes from the archive plan when
    /// one exists; otherwise archives what the claim dir still holds (its
    /// manifest and its XML), and does nothing once it holds neither.
    /// </summary>
    private async Task FinishMoveAsync(OutboundItemRow row, MasterFolder folder, CancellationToken cancellationToken)
    {
        // A claim id encodes its branch. A row whose claim id does not parse cannot be placed in
        // any folder.
        if (!ClaimId.TryParse(row.ClaimId, out ErpBranch? branch) || branch is null)
        {
            throw new InvalidOperationException("A queued item carries a claim id that is not a claim id.");
        }

        string directory = ClaimDirectoryOf(row.ClaimId);
        try
        {
            // ADR-0010 consume-into-plan: a row halted mid-move is
            // finished by the plan it wrote, not by one derived fresh.
            if (await ArchivePlanFile.ReadAsync(_fs, _layout, row.ClaimId, branch, directory, row.XmlFileName, folder,
                    cancellationToken).ConfigureAwait(false) is { } planned)
            {
                await ExecutePlanAsync(planned.Item1, planned.Item2, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        catch (ArchivePlanRefusedException)
        {
            // A refusal on this resume path: the source file was never touched and the
            // claim parks for the operator.
            await PlanRefusedAsync(row.ClaimId, row.CompanyId, cancellationToken).ConfigureAwait(false);
            // Rethrown, so TryItemStepAsync returns false and the row is retried next round.
            throw;
        }

        // A missing claim dir means the move already completed.
        if (!_fs.DirectoryExists(directory))
        {
            return;
        }

        // The first manifest in ordinal order is taken when several exist.
        string? manifest = _fs.ListFiles(directory)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(n => n.EndsWith(".manifest.json", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();
        string? xmlName = _fs.FileExists(Path.Join(directory, row.XmlFileName)) ? row.XmlFileName : null;
        if (manifest is null && xmlName is null)
        {
            return;
        }

        // A fresh plan covers only what is still present; files already moved are not moved again.
        await ArchiveAsync(
                new ClaimedItem(row.ClaimId, branch, directory, manifest, xmlName),
                folder,
                row.IdempotencyKey,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task PauseAsync(string companyId, Func<CompanyLaneState, CompanyLaneState> transition, string code, CancellationToken cancellationToken)
    {
        // Persisting and alerting happen only when the lane actually changed, so a repeated pause
        // raises one alert.
        if (Lanes.Update(companyId, transition))
        {
            await PersistLaneAsync(companyId, cancellationToken).ConfigureAwait(false);
            await RaisePauseAlertAsync(code, companyId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RaisePauseAlertAsync(string code, string companyId, CancellationToken cancellationToken)
    {
        LogPaused(code);
        await AlertAsync(code, companyId, AlertSeverity.Error, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A configuration answer pauses the company's outbound lane on the route
    /// that answered it, so one visible state stops further
    /// attempts across rounds.
    /// </summary>
    private async Task PauseLaneAsync(string companyId, string code, string route, CancellationToken cancellationToken)
    {
        DateTimeOffset now = Now();
        // The probe cadence resets only when the lane is newly paused for configuration; a repeat
        // answer keeps backing off.
        if (!Lanes.Get(companyId).Pauses.ContainsKey(PauseReason.OutboundConfiguration))
        {
            // A fresh pause starts the probe cadence over.
            _probes.Reset(companyId);
        }

        // Each configuration answer counts as a failed probe and pushes the next probe later.
        _probes.Failed(companyId, now);
        await PauseAsync(
                companyId,
                state => state.PauseLaneForConfiguration(LaneKind.Outbound, code, route, now),
                code,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>A route answered something besides a configuration rejection.</summary>
    private async Task RouteSucceededAsync(string companyId, string route, CancellationToken cancellationToken)
    {
        // The probe schedule resets, and the lane is persisted and logged, only when this answer
        // released a pause.
        if (Lanes.Update(companyId, state => state.OnLaneRouteSucceeded(LaneKind.Outbound, route)))
        {
            _probes.Reset(companyId);
            await PersistLaneAsync(companyId, cancellationToken).ConfigureAwait(false);
            LogLaneResumed(route);
        }
    }

    /// <summary>
    /// Whether a probe of this company's lane is due under the injected clock
    /// only for a lane paused for configuration alone, on one of
    /// the given routes or on no recorded route.
    /// </summary>
    private bool ProbeDue(string companyId, params string[] routes)
    {
        CompanyLaneState state = Lanes.Get(companyId);
        // Any other pause, or a mix of pauses, never allows a probe.
        if (!state.IsOnlyLaneConfigurationPaused(LaneKind.Outbound) || state.OutboundPause is not { } pause)
        {
            return false;
        }

        // A pause recorded on another route is not probed from here.
        if (pause.Route is { } route && !routes.Contains(route, StringComparer.Ordinal))
        {
            return false;
        }

        return _probes.IsDue(companyId, Now(), pause.SinceUtc);
    }

    /// <summary>A key change releases the company's pause for an immediate recheck.</summary>
    public async Task OnKeyReplacedAsync(string companyId, CancellationToken cancellationToken)
    {
        // The probe schedule resets even when the registry reports no change.
        _probes.Reset(companyId);
        if (Lanes.OnKeyReplaced(companyId))
        {
            await PersistLaneAsync(companyId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The operator's breaker reset: clears the company's identity breaker in
    /// memory and in the durable lane state.
    /// </summary>
    public async Task ResetBreakerAsync(string companyId, CancellationToken cancellationToken)
    {
        if (Lanes.ResetBreaker(companyId))
        {
            await PersistLaneAsync(companyId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task PersistLaneAsync(string companyId, CancellationToken cancellationToken)
    {
        await using RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false);
        await CompanyLaneStateRepository
            .UpsertAsync(unitOfWork, Lanes.Get(companyId), cancellationToken)
            .ConfigureAwait(false);
        await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string ConfigurationCode<T>(ApiResult<T> result) where T : class
        => result.Classification.Code ?? result.HttpStatus switch
        {
            401 => "invalid_integration_credential",
            403 => "forbidden",
            _ => "unexpected_response",
        };
}
