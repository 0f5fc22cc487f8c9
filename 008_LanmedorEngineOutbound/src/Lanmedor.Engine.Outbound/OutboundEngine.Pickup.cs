using Microsoft.Data.Sqlite;
using Lanmedor.Api.Wire;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Lanes;
using Lanmedor.Core.Mapping;
using Lanmedor.Core.Naming;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Outbound;

public sealed partial class OutboundEngine
{
    /// <summary>
    /// Picks up new OUTBOUND/PENDING files, queues them, and resolves what is
    /// resolvable; rows whose queue commit did not land, and claims the archive
    /// commit did not finish, are retried without calling the network again.
    /// One file's failure never stops its round-mates (ADR-0011).
    /// </summary>
    public async Task PickUpAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A null owner check means no access-policy gate. A held round returns before any
            // parked claim is completed or new files are picked up.
            if (_ownerCheck is not null && !await _ownerCheck.MayClaimAsync(cancellationToken).ConfigureAwait(false))
            {
                // Hold the claim step while the access policy is unusable.
                if (!_claimsHeld)
                {
                    _claimsHeld = true;
                    LogClaimsHeld();
                }

                return;
            }

            // Claims run again. The latch is cleared so a later hold logs afresh.
            if (_claimsHeld)
            {
                _claimsHeld = false;
                LogClaimsResumed();
            }

            // Complete the claims whose bytes were parked for the queue
            // insert; a completed claim joins the unresolved set for this round.
            foreach (ClaimedItem pending in _xmlPending.Values.ToList())
            {
                // The parked list is iterated over a copy (ToList), so entries can be removed
                // while looping.
                ClaimResult result = await _claims.CompleteAsync(pending, cancellationToken).ConfigureAwait(false);
                // Any other outcome leaves the claim parked, to be completed again next round.
                if (result.Outcome == ClaimOutcome.Claimed && result.Item is { } promoted)
                {
                    _xmlPending.Remove(pending.ClaimId);
                    _unresolved[promoted.ClaimId] = promoted;
                }
                else if (result.Fault is FileFaultKind.UncConfinementViolation)
                {
                    // The claim stays parked after the company's breaker trips. The completion is
                    // retried next round.
                    await PauseForUncViolationAsync(pending.Branch, cancellationToken).ConfigureAwait(false);
                }
            }

            OutboundPickupResult round = await _pickup.PickUpAsync(cancellationToken).ConfigureAwait(false);
            foreach (ClaimedItem item in round.Claimed)
            {
                // Keyed by claim id, so a claim reported again replaces its entry rather than
                // being processed twice.
                _unresolved[item.ClaimId] = item;
            }

            // Completes without a claim dir are parked for the queue insert.
            foreach (ClaimedItem item in round.XmlPending)
            {
                // These are parked, not processed. They reach the unresolved set only after
                // CompleteAsync promotes them on a later round.
                _xmlPending[item.ClaimId] = item;
            }

            foreach (FileDiagnostic diagnostic in round.Diagnostics)
            {
                LogFileDiagnostic(diagnostic.Code);
                // Only these three codes raise an alert; every other diagnostic is only logged. A
                // branch that maps to no company still alerts, with a null company id.
                if (diagnostic is
                    { Code: "outbound_legacy_year_folder"
                        or "manifest_after_claim"
                        or "issue_date_implausible", Branch: { } resolvedBranch })
                {
                    string? companyId = _layout.CompanyFor(resolvedBranch.Module, resolvedBranch.Dic)?.CompanyId;
                    await AlertAsync(diagnostic.Code, companyId, AlertSeverity.Warning, cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // Faults are compared as (branch, file name, code) tuples. A fault is logged only when
            // it was not in the previous round's set. For example, a fault seen in rounds 1 and 2
            // logs once; if it is gone in round 3 and back in round 4, it logs again.
            HashSet<(string?, string?, string)> faults = round.Faults
                .Select(f => (f.Branch?.ToString(), f.FileName, f.Code))
                .ToHashSet();
            foreach ((string? Branch, string? FileName, string Code)
                fault in faults.Where(f => !_reportedFaults.Contains(f)))
            {
                LogFileDiagnostic(fault.Code);
            }

            // The set is replaced, not accumulated, so a fault that went away and returned counts
            // as new.
            _reportedFaults.Clear();
            _reportedFaults.UnionWith(faults);

            // A firing confinement guard trips the company's breaker.
            foreach (FileDiagnostic fault in round.Faults.Where(f => f.Code == "unc_confinement_violation"))
            {
                // This runs every round the fault is reported. PauseAsync alerts only when the
                // lane state actually changed.
                await PauseForUncViolationAsync(fault.Branch, cancellationToken).ConfigureAwait(false);
            }

            // A confinement condition that went quiet clears its
            // still-open alert.
            foreach (FileDiagnostic cleared in round.Cleared ?? [])
            {
                // A cleared condition without a branch cannot be tied to a company and is skipped.
                if (cleared.Branch is not { } clearedBranch)
                {
                    continue;
                }

                await _notifier.ClearAsync(
                        cleared.Code,
                        _layout.CompanyFor(clearedBranch.Module, clearedBranch.Dic)?.CompanyId,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Only a step that returns true leaves the set. A false return, a refused plan or a
            // file fault keeps the claim for the next round.
            foreach (ClaimedItem item in _unresolved.Values.ToList())
            {
                if (await TryItemStepAsync(() => ProcessClaimAsync(item, cancellationToken)).ConfigureAwait(false))
                {
                    _unresolved.Remove(item.ClaimId);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> ProcessClaimAsync(ClaimedItem item, CancellationToken cancellationToken)
    {
        try
        {
            // A persisted plan takes precedence over everything else. The claim resumes its move
            // and skips the pre-send work.
            if (await ArchivePlanFile.ReadAsync(_fs, _layout, item.ClaimId, item.Branch, item.ClaimDirectory, item.XmlFileName,
                    null, cancellationToken).ConfigureAwait(false) is { } planned)
            {
                // A plan exists: finish moving its claim; none of the pre-send work runs again.
                await ExecutePlanAsync(planned.Item1, planned.Item2, cancellationToken).ConfigureAwait(false);
                return true;
            }
        }
        catch (ArchivePlanRefusedException)
        {
            // Returning true drops the claim from the in-memory retry set. Its claim dir stays in
            // the work directory, and the alert is raised once for the run.
            await PlanRefusedAsync(item.ClaimId, _layout.CompanyFor(item.Branch.Module, item.Branch.Dic)?.CompanyId, cancellationToken)
                .ConfigureAwait(false);

            return true;
        }

        // ADR-0010 consume-into-plan: a claim with a legacy sidecar is
        // finished in place when the queue already knows it.
        if (ArchivePlanFile.HasLegacy(_fs, item.ClaimDirectory) && await LegacyPlanClaimAsync(item, cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        PreSendOutcome outcome = await _checker.CheckAsync(item, cancellationToken).ConfigureAwait(false);
        // Returning false keeps the claim in the unresolved set with nothing written.
        if (outcome.OwnerCheckHeld)
        {
            // Per-item fallback: the access policy could not be
            // determined mid-step; park the claim untouched for a later round.
            return false;
        }

        // A refusal archives the claim to ERROR and is final for this claim.
        if (!outcome.Passed)
        {
            await RefuseAsync(outcome, cancellationToken).ConfigureAwait(false);
            if (outcome.ReasonCode == "outbound_owner_mismatch")
            {
                // The refused file is archived untouched; the mismatch is raised as an error.
                await AlertAsync("outbound_owner_mismatch", outcome.Company?.CompanyId, AlertSeverity.Error,
                    cancellationToken).ConfigureAwait(false);
            }

            return true;
        }

        // These throws hold the rule that a passed check carries its company, key, ids and XML
        // name. A null here is a broken contract, not a refusal.
        Company company = outcome.Company ?? throw new InvalidOperationException("A passed check carries its company.");
        if (outcome.OwnerMismatchWarning)
        {
            await AlertAsync("outbound_owner_mismatch", company.CompanyId, AlertSeverity.Warning, cancellationToken)
                .ConfigureAwait(false);
        }

        string key = outcome.IdempotencyKey ?? throw new InvalidOperationException("A passed check carries its key.");
        string erpDocumentId = outcome.ErpDocumentId ?? throw new InvalidOperationException("A passed check carries its erpDocumentId.");
        string invoiceNumber = outcome.InvoiceNumber ?? throw new InvalidOperationException("A passed check carries its invoice number.");
        string xmlFileName = item.XmlFileName ?? throw new InvalidOperationException("A passed check carries its XML.");
        await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // Looked up before insert, so a company never gets two rows for one key. Known keys go
            // through ResolveKnownKeyAsync instead.
            if (await OutboundItemRepository.FindByIdempotencyKeyAsync(reader, company.CompanyId, key, cancellationToken)
                .ConfigureAwait(false) is { } existing)
            {
                return await ResolveKnownKeyAsync(item, existing, cancellationToken).ConfigureAwait(false);
            }
        }

        await using (RpQueueUnitOfWork unitOfWork = await _db.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            // The insert commits alone, before any network call. Submission picks the row up in a
            // later step.
            long id = await OutboundItemRepository.InsertAsync(unitOfWork, new NewOutboundItem(
                    item.ClaimId,
                    company.CompanyId,
                    item.Branch.Module,
                    item.Branch.Dic,
                    erpDocumentId,
                    invoiceNumber,
                    key,
                    xmlFileName),
                Now(), cancellationToken).ConfigureAwait(false);
            await unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);
            LogQueued(id);
        }

        // A hard stop here leaves both the row and the claim dir. The next round reaches the
        // same-claim branch of ResolveKnownKeyAsync through the key lookup.
        _crash.Hit("outbound.after-queue-insert");

        return true;
    }

    /// <summary>
    /// Resolves a claim that still has only the legacy sidecar.
    /// When the queue already holds the item as accepted, archived or failed,
    /// its move is finished. Returns false when the claim truly is new: its
    /// sidecar is discarded and it goes through the pre-send check.
    /// </summary>
    private async Task<bool> LegacyPlanClaimAsync(ClaimedItem item, CancellationToken cancellationToken)
    {
        OutboundItemRow? existing;
        await using (SqliteConnection reader = await _db.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // Matched by claim id, not by key: the legacy sidecar belongs to this exact claim.
            existing = await OutboundItemRepository.FindByClaimIdAsync(reader, item.ClaimId, cancellationToken).ConfigureAwait(false);
        }

        if (existing is not null)
        {
            switch (existing.Status)
            {
                // Both statuses finish into the sent folder through the accepted landing.
                case OutboundItemStatus.Accepted or OutboundItemStatus.Archived:
                    await FinishAcceptedAsync(existing, cancellationToken).ConfigureAwait(false);
                    return true;

                case OutboundItemStatus.Error:
                    // Reached only when no move has completed, since the legacy sidecar is still
                    // present.
                    await FinishMoveAsync(existing, MasterFolder.Error, cancellationToken).ConfigureAwait(false);
                    return true;
            }
        }

        // A claim unknown to the queue goes through the pre-send check; the
        // stale sidecar is never consulted again.
        ArchivePlanFile.DiscardLegacy(_fs, item.ClaimDirectory);
        // Rows in any other status, and claims with no row, reach this point. The pre-send check
        // then meets an existing row through its key.
        return false;
    }

    private async Task<bool> ResolveKnownKeyAsync(ClaimedItem item, OutboundItemRow existing, CancellationToken cancellationToken)
    {
        // Same claim id, compared ordinally: this is the claim that created the row, seen again
        // after a restart or interrupted step.
        if (string.Equals(existing.ClaimId, item.ClaimId, StringComparison.Ordinal))
        {
            // Recovery: the queue row exists and the claim dir is still here
            // — finish what the claim dir holds with the stored key instead
            // of re-checking.
            switch (existing.Status)
            {
                case OutboundItemStatus.Accepted or OutboundItemStatus.Archived:
                    await FinishAcceptedAsync(existing, cancellationToken).ConfigureAwait(false);
                    break;

                case OutboundItemStatus.Error:
                    // Archived under the stored key, so file names follow the queued row rather
                    // than a recomputed key.
                    await ArchiveAsync(item, MasterFolder.Error, existing.IdempotencyKey, cancellationToken).ConfigureAwait(false);
                    break;

                default:
                    // The row is still in flight; its bytes were vetted at
                    // first enqueue, so the claim is done here.
                    break;
            }

            return true;
        }

        // A different claim with the same key holds byte-identical content for the same company.
        switch (existing.Status)
        {
            case OutboundItemStatus.Accepted or OutboundItemStatus.Archived:
                LogDuplicateClaim(existing.Id, "accepted");
                await ArchiveAsync(item, MasterFolder.Sent, existing.IdempotencyKey, cancellationToken).ConfigureAwait(false);
                return true;

            case OutboundItemStatus.Error:
                // An Error document keeps its key (F-3): a byte-identical
                // copy is recognized here, never keyed a second time.
                LogDuplicateClaim(existing.Id, "error");
                await ArchiveAsync(item, MasterFolder.Error, existing.IdempotencyKey, cancellationToken).ConfigureAwait(false);
                await AlertAsync("duplicate_document", existing.CompanyId, AlertSeverity.Warning, cancellationToken).ConfigureAwait(false);
                return true;

            default:
                // In flight: one submission per key — hold until the
                // in-flight item resolves.
                return false;
        }
    }

    private async Task RefuseAsync(PreSendOutcome outcome, CancellationToken cancellationToken)
    {
        ClaimedItem item = outcome.Item;
        string reasonCode = outcome.ReasonCode ?? throw new InvalidOperationException("A refusal carries its code.");
        // The plan is derived first because the status file must share its base name with the
        // archived XML.
        ArchivePlan plan = _archiver.Plan(item, MasterFolder.Error, outcome.IdempotencyKey);

        var refusal = StatusEvents.Refusal(outcome, Now());
        if (refusal is not null)
        {
            // The status file is written before the plan and the move. A failure here leaves the
            // claim untouched, so the refusal is retried.
            await _statusWriter.WriteAsync(MasterFolder.Error, item.Branch, plan.StatusBaseName, refusal, cancellationToken)
                .ConfigureAwait(false);
        }

        // The plan is persisted before the move so an interrupted move resumes from it rather than
        // from a fresh derivation.
        await ArchivePlanFile.WriteAsync(_fs, _layout, item, plan, cancellationToken).ConfigureAwait(false);
        await ExecutePlanAsync(item, plan, cancellationToken).ConfigureAwait(false);
        LogRefused(reasonCode);

        // Without a status event there is no file to answer with (F-65), so
        // the refusal is raised as an alert.
        if (refusal is null)
        {
            await AlertAsync(reasonCode, outcome.Company?.CompanyId, AlertSeverity.Warning, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Plan first, then execute, the same order as RefuseAsync, so a stop between the two is
    /// resumed from the plan.
    /// </summary>
    private async Task ArchiveAsync(ClaimedItem item, MasterFolder folder, string idempotencyKey, CancellationToken cancellationToken)
    {
        ArchivePlan plan = _archiver.Plan(item, folder, idempotencyKey);
        await ArchivePlanFile.WriteAsync(_fs, _layout, item, plan, cancellationToken).ConfigureAwait(false);
        await ExecutePlanAsync(item, plan, cancellationToken).ConfigureAwait(false);
    }

    private Task ExecutePlanAsync(ClaimedItem item, ArchivePlan plan, CancellationToken cancellationToken)
    {
        // Cancellation is honoured only before the move starts. The move and the plan removal then
        // run to the end synchronously.
        cancellationToken.ThrowIfCancellationRequested();

        _archiver.Execute(item, plan);
        // The plan is removed only after Execute returns. If Execute throws, the plan remains for
        // the resume path.
        ArchivePlanFile.Remove(_fs, _layout, item.ClaimId, item.ClaimDirectory);

        return Task.CompletedTask;
    }

    /// <summary>
    /// An archive plan the guards refused, raised once for the run.
    /// No move runs, so the claim dir is left in .rp-work for the operator;
    /// the round retries on its own (ADR-0011 OD-4).
    /// </summary>
    private async Task PlanRefusedAsync(string claimId, string? companyId, CancellationToken cancellationToken)
    {
        // TryAdd fails for a claim already refused this run. The alert is raised once per claim,
        // not once per round.
        if (!_refusedPlans.TryAdd(claimId, 0))
        {
            return;
        }

        LogArchivePlanRefused();
        await AlertAsync("archive_plan_refused", companyId, AlertSeverity.Error, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Startup removal of orphan plan state: shared plan files whose claim
    /// directory is gone, and claim directories that hold nothing but their
    /// archive plan.
    /// </summary>
    private void RemoveCompletedPlanFolders()
    {
        string plans = ArchivePlanFile.DirectoryOf(_layout);
        if (_fs.DirectoryExists(plans))
        {
            foreach (string path in _fs.ListFiles(plans))
            {
                string claimId = Path.GetFileNameWithoutExtension(path);
                // Only .json files whose name parses as a claim id are considered. Any other file
                // in the plans directory is left alone.
                if (path.EndsWith(".json", StringComparison.Ordinal)
                    && ClaimId.TryParse(claimId, out _)
                    && !_fs.DirectoryExists(ClaimDirectoryOf(claimId)))
                {
                    _fs.DeleteFile(path);
                }
            }
        }

        if (!_fs.DirectoryExists(_layout.WorkDirectory))
        {
            return;
        }

        foreach (string directory in _fs.ListDirectories(_layout.WorkDirectory))
        {
            List<string?> names = _fs.ListFiles(directory).Select(Path.GetFileName).ToList();
            // The directory must hold exactly one file named rp-archive-plan.json (ordinal,
            // case-sensitive). A claim dir with any other file left is not touched.
            if (names.Count == 1 && string.Equals(names[0], "rp-archive-plan.json", StringComparison.Ordinal))
            {
                string? claimId = Path.GetFileName(directory);
                // A directory name that does not parse as a claim id is never removed.
                if (claimId is not null && ClaimId.TryParse(claimId, out _))
                {
                    ArchivePlanFile.Remove(_fs, _layout, claimId, directory);
                }
            }
        }
    }
}
