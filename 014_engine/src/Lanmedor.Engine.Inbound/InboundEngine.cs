using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using Lanmedor.Api;
using Lanmedor.Api.Wire;
using Lanmedor.Api.Limits;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Lanes;
using Lanmedor.Core.Naming;
using Lanmedor.Core.Routing;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using Rp.Xml;

namespace Lanmedor.Engine.Inbound;

/// <summary>
///     The inbound cycle of one company: leases the next document from the central server,
///     downloads and verifies its XML, stores it into the company's ERP inbound folder together
///     with its inbound row and status outbox entry, and only then acknowledges the lease. A
///     redelivery of an already stored document is acknowledged without a second copy; an
///     unroutable or unstorable document is quarantined and, with holds enabled, held on the
///     server until its release. A configuration failure pauses the company's lane until a probe
///     succeeds or the key is replaced.
///     <para>Diagnostics of the inbound engine:</para>
///     <para>11001 Information <see cref="LogStored" /> — 11002 Information <see cref="LogAcked" /></para>
///     <para>11003 Warning <see cref="LogQuarantined" /> — 11004 Warning <see cref="LogPaused" /></para>
///     <para>11005 Warning <see cref="LogAlert" /> — 11006 Information <see cref="LogLeaseFailed" /></para>
///     <para>11007 Information <see cref="LogFetchFailed" /> — 11008 Information <see cref="LogAckFailed" /></para>
///     <para>11009 Warning <see cref="LogStatusWriteFailed" /> — 11010 Information <see cref="LogHoldNotServed" /></para>
///     <para>11011 Information <see cref="LogHoldFailed" /> — 11012 Information <see cref="LogReleaseFailed" /></para>
///     <para>11013 Warning <see cref="LogMarkerNotDeleted" /> — 11014 Information <see cref="LogProbing" /></para>
///     <para>11015 Information <see cref="LogResumed" /> — 11016 Information <see cref="LogDownloadBudgetSpent" /></para>
/// </summary>
public sealed partial class InboundEngine : IDisposable
{
    public const string CrashBeforeWrite = "inbound.before-write";
    public const string CrashBeforeCommit = "inbound.before-commit";
    public const string CrashAfterCommit = "inbound.after-commit";

    /// <summary>
    ///     The suffix of the zero-byte marker written next to a quarantined document
    ///     (<c>{documentId}.release-pending</c>): the document's hold on the server awaits its
    ///     release. The marker is removed once the release is answered.
    /// </summary>
    public const string ReleasePendingSuffix = ".release-pending";

    private const string MetaSuffix = ".meta.json";
    private const string XmlSuffix = ".xml";

    /// <summary>
    ///     Invoice-number length limit — an identifier longer than this cannot name a file, so
    ///     the document is quarantined instead.
    /// </summary>
    private const int MaxInvoiceNumberLength = 200;

    private const int InboundSequence = 1;

    /// <summary>
    ///     How long a folder-stored inbound document may wait for its acknowledgement by the
    ///     receiving company's ERP before the company gets one <c>inbound_not_acknowledged</c>
    ///     alert.
    /// </summary>
    public static readonly TimeSpan NotAcknowledgedAfter = TimeSpan.FromDays(7);

    private readonly InboundEngineOptions _options;
    private readonly RpApiClient _api;
    private readonly RpQueueDatabase _queue;
    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;
    private readonly ISecretStore _secrets;
    private readonly INotifier _notifier;
    private readonly IInboundPreWriteCheck _preWrite;
    private readonly TimeProvider _time;
    private readonly ICrashPoints _crash;
    private readonly ILogger<InboundEngine> _logger;
    private readonly InboundWriter _writer;
    private readonly QuarantineStore _quarantine;
    private readonly StatusFileWriter _statusWriter;
    private readonly AckObserver _ackObserver;
    private readonly IInboundLaneBacking _lanes;
    private readonly ConfigurationProbeSchedule _probes;
    private IReadOnlyList<RoutingTarget> _routing;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _resumeSignals =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _withheld = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _notAcknowledgedAlerted =
        new(StringComparer.Ordinal);

    /// <summary>
    ///     <paramref name="routingTable" /> is the receiver-participant-id → destination table.
    ///     <paramref name="laneBacking" /> is the lane backing the engine mutates: null makes a
    ///     private <see cref="MemoryInboundLaneBacking" />; a host supplies one shared backing.
    /// </summary>
    public InboundEngine(
        InboundEngineOptions options, RpApiClient api, RpQueueDatabase queue, FileContractLayout layout,
        IRpFileSystem fileSystem, ISecretStore secrets, INotifier notifier,
        IInboundPreWriteCheck preWriteCheck, TimeProvider time, ICrashPoints crashPoints,
        ILogger<InboundEngine> logger, IReadOnlyList<RoutingTarget> routingTable,
        IInboundLaneBacking? laneBacking = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(preWriteCheck);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(crashPoints);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(routingTable);
        options.Validate();

        _options = options;
        _api = api;
        _queue = queue;
        _layout = layout;
        _fs = ReparseGuardedFileSystem.Over(fileSystem, layout.Root, layout.DataRoot);
        _secrets = secrets;
        _notifier = notifier;
        _preWrite = preWriteCheck;
        _time = time;
        _crash = crashPoints;
        _logger = logger;
        _routing = [.. routingTable];
        _lanes = laneBacking ?? new MemoryInboundLaneBacking();
        _probes = new ConfigurationProbeSchedule(options.ConfigurationProbeInitialDelay,
            options.ConfigurationProbeMaxDelay);
        _writer = new InboundWriter(layout, _fs, crashPoints)
            { WriteManifest = options.WriteManifest };
        _quarantine = new QuarantineStore(layout, _fs);
        _statusWriter = new StatusFileWriter(layout, _fs);
        _ackObserver = new AckObserver(layout, _fs);
    }

    /// <summary>
    ///     The table the next lease routes against — the startup snapshot, or the table of the latest
    ///     reevaluation (<see cref="ApplyRoutingChangeAsync" />).
    /// </summary>
    public IReadOnlyList<RoutingTarget> RoutingTable => Volatile.Read(ref _routing);

    /// <summary>The inbound lane state of a configured company (read from the lane backing).</summary>
    public CompanyLaneState LaneState(string companyId) => _lanes.Current(companyId);

    /// <summary>
    ///     Resumes one company after a key replacement: records the replaced key on the lane,
    ///     resets the configuration probe backoff and wakes the company's waiting loop.
    /// </summary>
    public void ResumeCompany(string companyId)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        _lanes.Exchange(companyId, static s => s.OnKeyReplaced());
        // A replacement earns fresh probes: the pause opens again at its initial wait.
        _probes.Reset(companyId);
        if (_resumeSignals.TryRemove(companyId, out var signal)) signal.TrySetResult();
    }

    /// <summary>
    ///     The inbound cycle of one company: one pass after another, observing the ERP
    ///     acknowledgements after each pass and sleeping for the pass's poll delay. A lane paused
    ///     only by a configuration failure waits for its probe backoff instead.
    /// </summary>
    public async Task RunCompanyAsync(Company company, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(company);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await WaitWhilePausedAsync(company.CompanyId, cancellationToken).ConfigureAwait(false);

            var result = await DrainOnceAsync(company, cancellationToken).ConfigureAwait(false);

            // A lane paused by a configuration failure probes at the probe backoff instead of the
            // ordinary poll interval.
            if (result.End == InboundPassEnd.Paused)
            {
                var remaining = _probes.Until(company.CompanyId, _time.GetUtcNow());
                if (LaneState(company.CompanyId).IsOnlyLaneConfigurationPaused(LaneKind.Inbound) &&
                    remaining > TimeSpan.Zero)
                    await Task.Delay(remaining, _time, cancellationToken).ConfigureAwait(false);
                continue;
            }

            await ObserveAcknowledgementsAsync(company, cancellationToken).ConfigureAwait(false);
            await Task.Delay(result.NextPollDelay, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     One inbound pass for a company: flushes pending status events, sweeps release markers
    ///     and leases documents until the server queue is drained, a limit applies or the lane
    ///     stops. Serialized with every other pass of the engine.
    /// </summary>
    public async Task<InboundPassResult> DrainOnceAsync(Company company, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(company);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await DrainCoreAsync(company, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose() => _gate.Dispose();

    private async Task<InboundPassResult> DrainCoreAsync(Company company, CancellationToken cancellationToken)
    {
        var tally = new Tally();
        var lane = LaneState(company.CompanyId);

        if (lane.IsInboundPaused)
        {
            var probeNow = _time.GetUtcNow();

            if (!lane.IsOnlyLaneConfigurationPaused(LaneKind.Inbound) ||
                lane.InboundPause is null ||
                !_probes.IsDue(company.CompanyId, probeNow, lane.InboundPause.SinceUtc))
                return tally.End(InboundPassEnd.Paused, _probes.Until(company.CompanyId, probeNow),
                    lane.InboundPauseCode);

            var probeRoute = lane.LaneConfigurationRoute(LaneKind.Inbound) ?? "-";
            LogProbing(_logger, company.CompanyId, probeRoute);
        }

        var secret = await _secrets.GetAsync(company.CompanyId, cancellationToken).ConfigureAwait(false);
        if (secret is null)
        {
            await PauseAsync(company.CompanyId, "missing_integration_credential", "key",
                cancellationToken).ConfigureAwait(false);
            return tally.End(InboundPassEnd.Paused, TimeSpan.Zero, "missing_integration_credential");
        }

        RouteSucceeded(company.CompanyId, "key");

        var caller = new ApiCaller(company.CompanyId, secret, company.Mode);

        // Pending status events are flushed before anything is leased.
        await FlushStatusEventsCoreAsync(cancellationToken).ConfigureAwait(false);

        // The marker sweep releases the holds a previous pass left behind; it runs before the
        // lease loop.
        if (_options.HoldEnabled &&
            !await SweepReleasesAsync(company, caller, cancellationToken).ConfigureAwait(false))
            return tally.End(InboundPassEnd.Paused, TimeSpan.Zero,
                LaneState(company.CompanyId).PauseCode);

        var notTaken = new HashSet<string>(StringComparer.Ordinal);
        var leases = 0;
        while (leases < _options.MaxLeasesPerPass)
        {
            // The download budget is checked before the lease: a lease taken on an empty budget
            // could not be served in this pass.
            var downloadWait = _api.KeyBudgetWait(caller, BudgetBucket.InboundXml);
            if (downloadWait > TimeSpan.Zero)
            {
                LogDownloadBudgetSpent(_logger, company.CompanyId, downloadWait);
                return tally.End(InboundPassEnd.BudgetSpent,
                    downloadWait < _options.PollInterval ? downloadWait : _options.PollInterval, null);
            }

            var next = await _api.LeaseNextAsync(caller, cancellationToken).ConfigureAwait(false);

            QueueNext? lease;
            if (next.IsAccepted && next.Value is not null)
            {
                lease = next.Value;
            }
            else
            {
                if (next.Classification.Class == ErrorClass.Configuration)
                {
                    var code = ConfigurationCode(next.Classification, next.HttpStatus);
                    await PauseAsync(company.CompanyId, code, "queue_next", cancellationToken).ConfigureAwait(false);
                    return tally.End(InboundPassEnd.Paused, TimeSpan.Zero, code);
                }

                LogLeaseFailed(_logger, next.Classification.Class, next.Classification.Code);
                return tally.End(InboundPassEnd.ServerError, Later(next.RetryAfter), next.Classification.Code);
            }

            RouteSucceeded(company.CompanyId, "queue_next");

            if (lease.Kind == QueueNextKind.None)
            {
                // An empty answer also clears a stale withheld notice.
                _withheld[company.CompanyId] = false;
                return tally.End(InboundPassEnd.Drained, _options.PollInterval, null);
            }

            if (lease.Kind == QueueNextKind.Withheld)
            {
                await NoticeWithheldAsync(company.CompanyId, cancellationToken).ConfigureAwait(false);
                return tally.End(InboundPassEnd.Withheld, _options.PollInterval, "inbound_withheld");
            }

            _withheld[company.CompanyId] = false;
            var answer = lease.Answer;
            if (answer?.DocumentId is not { Length: > 0 } documentId ||
                answer.AckToken is not { Length: > 0 } ackToken)
                return tally.End(InboundPassEnd.ServerError, _options.PollInterval, "unexpected_response");

            var ticket = new Ticket(answer, documentId, ackToken);

            // A document this pass could not take is not asked for again in the same pass.
            if (notTaken.Contains(documentId))
                return tally.End(InboundPassEnd.Stalled, _options.PollInterval, null);

            var outcome = await ProcessLeaseAsync(company, caller, ticket, cancellationToken).ConfigureAwait(false);
            tally.Add(outcome);

            // A configuration pause surfaced mid-pass: nothing further is leased.
            if (outcome == LeaseOutcome.Paused)
                return tally.End(InboundPassEnd.Paused, TimeSpan.Zero,
                    LaneState(company.CompanyId).PauseCode);

            if (outcome is not (LeaseOutcome.StoredAndAcked or LeaseOutcome.DeduplicatedAndAcked or
                LeaseOutcome.LeaseLost or LeaseOutcome.StoredLeaseLost))
                notTaken.Add(documentId);

            leases++;
        }

        return tally.End(InboundPassEnd.LeaseCapReached, TimeSpan.Zero, null);
    }

    /// <summary>
    ///     One leased document: either deduplicated against an already stored one (a redelivery
    ///     acknowledged without a second copy), quarantined, or stored and acknowledged. Nothing is
    ///     acknowledged before the document is durably stored.
    /// </summary>
    private async Task<LeaseOutcome> ProcessLeaseAsync(Company company, ApiCaller caller, Ticket ticket,
        CancellationToken cancellationToken)
    {
        var (lease, documentId, ackToken) = ticket;

        // Only the canonical GUID form can name a file.
        if (!Guid.TryParseExact(documentId, "D", out var documentGuid))
        {
            await AlertAsync("inbound_metadata_incomplete", company.CompanyId, AlertSeverity.Error,
                cancellationToken).ConfigureAwait(false);
            return LeaseOutcome.NotAcked;
        }

        // Redelivery dedup: a document this company already stored is acknowledged again without
        // a second copy; the hash still decides between a redelivery and differing content.
        await using (var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            var stored = await InboundItemRepository.FindAsync(reader, company.CompanyId, documentId, cancellationToken)
                .ConfigureAwait(false);
            if (stored is not null)
            {
                if (lease.ContentSha256 is null ||
                    !string.Equals(lease.ContentSha256, stored.ContentSha256, StringComparison.Ordinal))
                {
                    await AlertAsync(
                        lease.ContentSha256 is null ? "inbound_hash_missing" : "xml_sha256_mismatch",
                        company.CompanyId, AlertSeverity.Error, cancellationToken).ConfigureAwait(false);
                    return LeaseOutcome.NotAcked;
                }

                var acked = await AckAsync(company, caller, documentId, ackToken, cancellationToken)
                    .ConfigureAwait(false);
                return acked == LeaseOutcome.StoredAndAcked ? LeaseOutcome.DeduplicatedAndAcked : acked;
            }
        }

        var routing = Route(lease.ReceiverParticipantId, company.CompanyId);

        // A content quarantine repeats under unchanged configuration: the lease is left untouched.
        var quarantined = await FindUnresolvedQuarantineAsync(
            company.CompanyId, documentId, cancellationToken).ConfigureAwait(false);
        if (quarantined is not null && IsContentQuarantine(quarantined.ReasonCode))
            return LeaseOutcome.NotAcked;

        if (routing.Target is null && quarantined is not null)
            return await HoldOrLapseAsync(company, caller, ticket, routing, cancellationToken)
                .ConfigureAwait(false);

        if (lease.ContentSha256 is null)
        {
            await AlertAsync("inbound_hash_missing", company.CompanyId, AlertSeverity.Error, cancellationToken)
                .ConfigureAwait(false);
            return LeaseOutcome.NotAcked;
        }

        var item = new LeasedItem(company, documentId, documentGuid, lease.TransmissionId,
            lease.SenderParticipantId, lease.ReceiverParticipantId, lease.ContentSha256);

        if (routing.Target is not { } target)
        {
            await RecordQuarantineAsync(item, routing.Code, _time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            var outcome = await HoldOrLapseAsync(company, caller, ticket, routing, cancellationToken)
                .ConfigureAwait(false);
            return outcome == LeaseOutcome.NotAcked ? LeaseOutcome.Quarantined : outcome;
        }

        using var buffer = new MemoryStream();
        var download = await _api.DownloadInboundXmlAsync(
                caller, documentId, buffer, _options.MaxXmlBytes, cancellationToken)
            .ConfigureAwait(false);
        if (!download.IsAccepted || download.Value is not { } body)
            return await DownloadFailedAsync(company.CompanyId, download, cancellationToken).ConfigureAwait(false);

        RouteSucceeded(company.CompanyId, "inbound_xml");

        if (!string.Equals(body.Sha256Hex, lease.ContentSha256, StringComparison.Ordinal))
        {
            await AlertAsync("xml_sha256_mismatch", company.CompanyId, AlertSeverity.Error, cancellationToken)
                .ConfigureAwait(false);
            return LeaseOutcome.NotAcked;
        }

        var xml = new ReadOnlyMemory<byte>(buffer.GetBuffer(), 0, (int)buffer.Length);

        _crash.Hit(CrashBeforeWrite);
        var stored2 = await StoreAsync(item, target, xml, quarantined?.Id, cancellationToken).ConfigureAwait(false);
        if (!stored2.Stored)
        {
            // A client-side storage fault leaves the lease for the server's re-offer; an
            // unstorable document is quarantined.
            if (stored2.UnstorableCode is { } unstorable)
                return await AdmitToQuarantineAsync(item, unstorable, xml, cancellationToken)
                    .ConfigureAwait(false) ? LeaseOutcome.Quarantined : LeaseOutcome.NotAcked;
            return LeaseOutcome.NotAcked;
        }

        var ack = await AckAsync(company, caller, documentId, ackToken, cancellationToken).ConfigureAwait(false);
        // The lease ended while the document is already stored.
        return ack == LeaseOutcome.LeaseLost ? LeaseOutcome.StoredLeaseLost : ack;
    }

    /// <summary>
    ///     The answer to an XML fetch that did not deliver a document. Client-class failures are
    ///     alerted, configuration failures pause the lane, anything else is logged; the lease is
    ///     left for the server's re-offer.
    /// </summary>
    private async Task<LeaseOutcome> DownloadFailedAsync(
        string companyId, ApiResult<DownloadedBody> download, CancellationToken cancellationToken)
    {
        switch (download.Classification.Class)
        {
            case ErrorClass.Permanent:
                var code = download.Classification.Code == "too_large"
                    ? "xml_too_large"
                    : download.Classification.Code ?? "unexpected_response";
                await AlertAsync(code, companyId, AlertSeverity.Error, cancellationToken).ConfigureAwait(false);
                return LeaseOutcome.NotAcked;
            case ErrorClass.Configuration:
                await PauseAsync(companyId, ConfigurationCode(download.Classification, download.HttpStatus),
                    "inbound_xml", cancellationToken).ConfigureAwait(false);
                return LeaseOutcome.Paused;
            default:
                LogFetchFailed(_logger, download.Classification.Class, download.Classification.Code);
                return LeaseOutcome.NotAcked;
        }
    }

    /// <summary>
    ///     The acknowledgement to the server. A conflict records the lost lease; configuration
    ///     failures pause the lane; other failures leave the stored document unacknowledged.
    /// </summary>
    private async Task<LeaseOutcome> AckAsync(Company company, ApiCaller caller, string documentId,
        string ackToken, CancellationToken cancellationToken)
    {
        var result = await _api.AckAsync(caller, documentId, ackToken, cancellationToken).ConfigureAwait(false);

        switch (result.Classification.Class)
        {
            case ErrorClass.Accepted:
                RouteSucceeded(company.CompanyId, "ack");
                LogAcked(_logger, documentId);
                return LeaseOutcome.StoredAndAcked;
            case ErrorClass.LeaseLost:
                RouteSucceeded(company.CompanyId, "ack");
                return LeaseOutcome.LeaseLost;
            case ErrorClass.Configuration:
                await PauseAsync(company.CompanyId, ConfigurationCode(result.Classification, result.HttpStatus),
                    "ack", cancellationToken).ConfigureAwait(false);
                return LeaseOutcome.Paused;
            default:
                LogAckFailed(_logger, documentId, result.Classification.Class, result.Classification.Code);
                return LeaseOutcome.StoredNotAcked;
        }
    }

    /// <summary>
    ///     The destination of a leased document, resolved by the receiver participant id. A target
    ///     is accepted only when its module's configured company for the target Dic is the
    ///     target's company.
    /// </summary>
    private RouteDecision Route(string? receiverParticipantId, string leasingCompanyId)
    {
        var outcome = RoutingResolver.Resolve(receiverParticipantId, leasingCompanyId, RoutingTable);

        if (outcome is not { IsResolved: true, Target: { } target })
            return new RouteDecision(null, outcome.ReasonCode ?? "routing_target_unconfigured", HoldReasonFor(outcome.Outcome));

        if (target.Module is not (ModuleId.Pu or ModuleId.Ju) ||
            !string.Equals(_layout.CompanyFor(target.Module, target.Dic)?.CompanyId, target.CompanyId,
                StringComparison.Ordinal))
            return new RouteDecision(null, "routing_target_unconfigured", InboundHoldReason.None);

        return new RouteDecision(target, string.Empty, InboundHoldReason.None);
    }

    /// <summary>The hold reason reported to the server for an unresolved routing outcome.</summary>
    private static InboundHoldReason HoldReasonFor(RoutingOutcome outcome) =>
        outcome switch
        {
            RoutingOutcome.NullParticipant => InboundHoldReason.MalformedParticipantId,
            RoutingOutcome.NoTarget => InboundHoldReason.UnknownReceiver,
            RoutingOutcome.InactiveTarget or RoutingOutcome.MultipleTargets or RoutingOutcome.ForeignCompany =>
                InboundHoldReason.NoDestination,
            _ => InboundHoldReason.None,
        };

    /// <summary>
    ///     The inbound lane is stopped by a configuration failure: the failure is recorded for the
    ///     probe backoff, and a fresh pause is logged and alerted once.
    /// </summary>
    private async Task PauseAsync(string companyId, string code, string route, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        var (before, after) = _lanes.Exchange(companyId, s =>
            s.PauseLaneForConfiguration(LaneKind.Inbound, code, route, now));
        var pausedNow = !before.Pauses.ContainsKey(PauseReason.InboundConfiguration) &&
                        after.Pauses.ContainsKey(PauseReason.InboundConfiguration);

        if (pausedNow) _probes.Reset(companyId);
        _probes.Failed(companyId, now);

        if (!pausedNow) return;

        LogPaused(_logger, companyId, code);
        await AlertAsync(code, companyId, AlertSeverity.Error, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Records a successful answer of a route; a pause it clears resets the probe backoff
    ///     and is logged as a resume.
    /// </summary>
    private void RouteSucceeded(string companyId, string route)
    {
        var (before, after) = _lanes.Exchange(companyId, s => s.OnLaneRouteSucceeded(LaneKind.Inbound, route));

        if (!before.Pauses.ContainsKey(PauseReason.InboundConfiguration) ||
            after.Pauses.ContainsKey(PauseReason.InboundConfiguration)) return;

        _probes.Reset(companyId);
        LogResumed(_logger, companyId, route);
    }

    private async Task WaitWhilePausedAsync(string companyId, CancellationToken cancellationToken)
    {
        while (LaneState(companyId).IsInboundPaused &&
               !LaneState(companyId).IsOnlyLaneConfigurationPaused(LaneKind.Inbound))
        {
            var signal = _resumeSignals.GetOrAdd(companyId,
                _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

            if (!LaneState(companyId).IsInboundPaused ||
                LaneState(companyId).IsOnlyLaneConfigurationPaused(LaneKind.Inbound)) return;

            await signal.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Alerts a withheld queue front once until the next lease clears the notice.</summary>
    private async Task NoticeWithheldAsync(string companyId, CancellationToken cancellationToken)
    {
        if (_withheld.TryGetValue(companyId, out var noticed) && noticed) return;

        _withheld[companyId] = true;
        await AlertAsync("inbound_withheld", companyId, AlertSeverity.Error, cancellationToken)
            .ConfigureAwait(false);
    }

    private Task AlertAsync(string code, string companyId, AlertSeverity severity,
        CancellationToken cancellationToken)
    {
        LogAlert(_logger, code, severity);
        return _notifier.NotifyAsync(new RpAlert(code, companyId, severity), cancellationToken);
    }

    /// <summary>The server's Retry-After when it is longer than the poll interval.</summary>
    private TimeSpan Later(TimeSpan? retryAfter) =>
        retryAfter is { } wait && wait > _options.PollInterval ? wait : _options.PollInterval;

    private static string ConfigurationCode(Classification classification, int? status) =>
        classification.Code ?? (status == 401 ? "invalid_integration_credential" : "forbidden");

    [LoggerMessage(EventId = 11001, Level = LogLevel.Information,
        Message = "Inbound document {DocumentId} stored for the ERP (already present: {AlreadyPresent})")]
    private static partial void LogStored(ILogger logger, string documentId, bool alreadyPresent);

    [LoggerMessage(EventId = 11002, Level = LogLevel.Information,
        Message = "Inbound document {DocumentId} acknowledged to the server")]
    private static partial void LogAcked(ILogger logger, string documentId);

    [LoggerMessage(EventId = 11003, Level = LogLevel.Warning,
        Message = "Inbound document {DocumentId} quarantined: {Code}")]
    private static partial void LogQuarantined(ILogger logger, string documentId, string code);

    [LoggerMessage(EventId = 11004, Level = LogLevel.Warning,
        Message = "Inbound lane of company {CompanyId} paused: {Code}")]
    private static partial void LogPaused(ILogger logger, string companyId, string code);

    [LoggerMessage(EventId = 11005, Level = LogLevel.Warning,
        Message = "Inbound alert {Code} ({Severity})")]
    private static partial void LogAlert(ILogger logger, string code, AlertSeverity severity);

    [LoggerMessage(EventId = 11006, Level = LogLevel.Information,
        Message = "Inbound lease call failed: {Class} {Code}")]
    private static partial void LogLeaseFailed(ILogger logger, ErrorClass @class, string? code);

    [LoggerMessage(EventId = 11007, Level = LogLevel.Information,
        Message = "Inbound XML fetch failed: {Class} {Code}")]
    private static partial void LogFetchFailed(ILogger logger, ErrorClass @class, string? code);

    [LoggerMessage(EventId = 11008, Level = LogLevel.Information,
        Message = "Ack of stored inbound document {DocumentId} failed: {Class} {Code}; the re-offer acks it")]
    private static partial void LogAckFailed(ILogger logger, string documentId, ErrorClass @class, string? code);

    [LoggerMessage(EventId = 11009, Level = LogLevel.Warning,
        Message = "Inbound status file not written: {Code}; retried on the next pass")]
    private static partial void LogStatusWriteFailed(ILogger logger, string code);

    [LoggerMessage(EventId = 11010, Level = LogLevel.Information,
        Message = "Hold of inbound document {DocumentId} not served; the lease lapses instead")]
    private static partial void LogHoldNotServed(ILogger logger, string documentId);

    [LoggerMessage(EventId = 11011, Level = LogLevel.Information,
        Message = "Hold of inbound document {DocumentId} failed: {Class} {Code}; the lease lapses instead")]
    private static partial void LogHoldFailed(ILogger logger, string documentId, ErrorClass @class, string? code);

    [LoggerMessage(EventId = 11012, Level = LogLevel.Information,
        Message = "Release of inbound document {DocumentId} failed: {Class} {Code}; retried on the next pass")]
    private static partial void LogReleaseFailed(ILogger logger, string documentId, ErrorClass @class, string? code);

    [LoggerMessage(EventId = 11013, Level = LogLevel.Warning,
        Message = "Release marker of inbound document {DocumentId} not removed: {Code}; the release is re-sent")]
    private static partial void LogMarkerNotDeleted(ILogger logger, string documentId, string code);

    [LoggerMessage(EventId = 11014, Level = LogLevel.Information,
        Message = "Inbound lane of company {CompanyId} re-probes {Route}, the endpoint that paused it")]
    private static partial void LogProbing(ILogger logger, string companyId, string route);

    [LoggerMessage(EventId = 11015, Level = LogLevel.Information,
        Message = "Inbound lane of company {CompanyId} resumed: {Route} answered again")]
    private static partial void LogResumed(ILogger logger, string companyId, string route);

    [LoggerMessage(EventId = 11016, Level = LogLevel.Information,
        Message = "Inbound lane of company {CompanyId} takes no lease: the XML download budget frees a permit in {Wait}")]
    private static partial void LogDownloadBudgetSpent(ILogger logger, string companyId, TimeSpan wait);

    /// <summary>
    ///     Installs a new routing table and re-checks every unresolved quarantine against it:
    ///     a document stored in the meantime is resolved, a routable one is delivered from the
    ///     quarantine, anything else stays unresolved.
    /// </summary>
    public async Task<ReevaluationResult> ApplyRoutingChangeAsync(
        IReadOnlyList<RoutingTarget> routingTable, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(routingTable);
        Volatile.Write(ref _routing, [.. routingTable]);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReevaluateCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///     The retention sweep of quarantined copies: a quarantine XML file whose document was
    ///     stored longer than <c>ResolvedQuarantineRetention</c> ago is deleted with its sidecar.
    ///     Unresolved quarantine, files with a release marker and files without a stored row remain.
    /// </summary>
    public async Task<int> PurgeResolvedQuarantineFilesAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cutoff = _time.GetUtcNow() - _options.ResolvedQuarantineRetention;

            await using var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false);
            var unresolved = await QuarantineItemRepository.ListUnresolvedAsync(reader, cancellationToken)
                .ConfigureAwait(false);

            var deleted = 0;
            foreach (var company in _layout.Companies)
            {
                var directory = QuarantineDirectoryOf(company.CompanyId);
                if (!_fs.DirectoryExists(directory)) continue;

                foreach (var path in _fs.ListFiles(directory))
                {
                    var name = Path.GetFileName(path);
                    if (!name.EndsWith(XmlSuffix, StringComparison.Ordinal)) continue;
                    var documentId = name[..^XmlSuffix.Length];

                    // A live quarantine — the unresolved row or its release marker — keeps
                    // its file regardless of age.
                    if (unresolved.Any(q => string.Equals(q.LeasingCompanyId, company.CompanyId,
                                StringComparison.Ordinal) &&
                            string.Equals(q.DocumentId, documentId, StringComparison.Ordinal)) ||
                        _fs.FileExists(FileNaming.JoinUnderRoot(directory,
                            documentId + ReleasePendingSuffix)))
                        continue;

                    // The retention basis is the inbound storage instant; a document whose row is
                    // missing is retained, not assumed expired.
                    var stored = await InboundItemRepository
                        .FindAsync(reader, company.CompanyId, documentId, cancellationToken).ConfigureAwait(false);
                    var storedAt = stored?.StoredAtUtc;
                    if (storedAt is null || storedAt.Value > cutoff) continue;

                    _fs.DeleteFile(FileNaming.JoinUnderRoot(directory, documentId + MetaSuffix));
                    _fs.DeleteFile(path);
                    deleted++;
                }
            }

            return deleted;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///     Re-checks every unresolved quarantine: a document the current table routes is
    ///     delivered from the quarantine, or resolved without a second copy when it is already
    ///     stored; a document still unroutable stays unresolved.
    /// </summary>
    private async Task<ReevaluationResult> ReevaluateCoreAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<QuarantineItemRow> rows;
        await using (var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            rows = await QuarantineItemRepository.ListUnresolvedAsync(reader, cancellationToken)
                .ConfigureAwait(false);
        }

        var delivered = 0;
        var alreadyStored = 0;
        var stillUnresolved = 0;
        var failed = 0;

        foreach (var row in rows)
        {
            var company = _layout.Companies
                .FirstOrDefault(c => string.Equals(c.CompanyId, row.LeasingCompanyId, StringComparison.Ordinal));
            var routing = company is null
                ? null
                : Route(row.ReceiverParticipantId, row.LeasingCompanyId);

            if (company is null || routing is not { Target: { } target } ||
                IsContentQuarantine(row.ReasonCode))
            {
                stillUnresolved++;
                continue;
            }

            // A document stored since it was quarantined: resolve the row, no second copy.
            if (await IsStoredAsync(company.CompanyId, row.DocumentId, cancellationToken).ConfigureAwait(false))
            {
                await using (var unit = await _queue.BeginAsync(cancellationToken).ConfigureAwait(false))
                {
                    await QuarantineItemRepository.MarkResolvedAsync(unit, row.Id,
                            _time.GetUtcNow(), cancellationToken)
                        .ConfigureAwait(false);
                    await unit.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                alreadyStored++;
                continue;
            }

            // No quarantined bytes to deliver from: with holds enabled the release marker is
            // written, and the row stays unresolved.
            if (!HoldsQuarantineBytes(company.CompanyId, row.DocumentId))
            {
                if (_options.HoldEnabled)
                    await TryMarkReleasePendingAsync(company.CompanyId, row.DocumentId,
                        cancellationToken).ConfigureAwait(false);

                stillUnresolved++;
                continue;
            }

            if (await DeliverFromQuarantineAsync(company, row, target, cancellationToken).ConfigureAwait(false))
                delivered++;
            else
                failed++;
        }

        return new ReevaluationResult(delivered, alreadyStored, stillUnresolved, failed);
    }

    /// <summary>
    ///     Delivers one quarantined document: reads the verified quarantine copy, writes its
    ///     release marker (with holds enabled), stores it and then releases its hold. A read
    ///     fault is alerted and leaves the quarantine in place.
    /// </summary>
    private async Task<bool> DeliverFromQuarantineAsync(Company company, QuarantineItemRow row, RoutingTarget target,
        CancellationToken cancellationToken)
    {
        if (row.ContentSha256 is null || !Guid.TryParseExact(row.DocumentId, "D", out var documentGuid))
            return false;

        byte[] xml;
        try
        {
            xml = await _quarantine.ReadVerifiedAsync(company.CompanyId, documentGuid, row.ContentSha256,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (FaultCode(exception) is { } code)
        {
            await AlertAsync(code, company.CompanyId, AlertSeverity.Error, cancellationToken)
                .ConfigureAwait(false);
            return false;
        }

        // The release marker is written before the document is stored.
        if (_options.HoldEnabled &&
            !await TryMarkReleasePendingAsync(company.CompanyId, row.DocumentId, cancellationToken)
                .ConfigureAwait(false))
            return false;

        var item = new LeasedItem(company, row.DocumentId, documentGuid, row.TransmissionId,
            row.SenderParticipantId, row.ReceiverParticipantId, row.ContentSha256);

        var store = await StoreAsync(item, target, xml, row.Id, cancellationToken).ConfigureAwait(false);
        if (!store.Stored)
        {
            // An unstorable document is re-admitted so the current copy takes the quarantine slot.
            if (store.UnstorableCode is { } code)
                await AdmitToQuarantineAsync(item, code, xml, cancellationToken).ConfigureAwait(false);

            return false;
        }

        // A failed release keeps the marker for the next sweep.
        if (_options.HoldEnabled)
        {
            var held = await _secrets.GetAsync(company.CompanyId, cancellationToken).ConfigureAwait(false);
            if (held is not null)
                await ReleaseAsync(company.CompanyId, new ApiCaller(company.CompanyId, held, company.Mode),
                    row.DocumentId, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    ///     Admits a document that could not be stored into the quarantine folder and records it;
    ///     a file fault of the admission is alerted instead.
    /// </summary>
    private async Task<bool> AdmitToQuarantineAsync(LeasedItem item, string reasonCode, ReadOnlyMemory<byte> xml,
        CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        var entry = new QuarantineEntry(item.Company.CompanyId, item.DocumentGuid,
            item.TransmissionId ?? string.Empty,
            item.SenderParticipantId ?? string.Empty, item.ReceiverParticipantId ?? string.Empty,
            reasonCode, item.ContentSha256, now);

        try
        {
            await _quarantine.AdmitAsync(entry, xml, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (FaultCode(exception) is { } code)
        {
            await AlertAsync(code, item.Company.CompanyId, AlertSeverity.Error, cancellationToken)
                .ConfigureAwait(false);
            return false;
        }

        await RecordQuarantineAsync(item, reasonCode, now, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>The durable half of a quarantine: the row and the operator's notice.</summary>
    private async Task RecordQuarantineAsync(LeasedItem item, string reasonCode, DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        await using (var unit = await _queue.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            await QuarantineItemRepository.InsertAsync(unit,
                    new NewQuarantineItem(item.Company.CompanyId, item.DocumentId, item.TransmissionId,
                        item.SenderParticipantId, item.ReceiverParticipantId, item.ContentSha256, reasonCode),
                    now, cancellationToken)
                .ConfigureAwait(false);
            await unit.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        LogQuarantined(_logger, item.DocumentId, reasonCode);
        await AlertAsync(reasonCode, item.Company.CompanyId, AlertSeverity.Error, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Whether the quarantine folder holds the document's XML file.</summary>
    private bool HoldsQuarantineBytes(string companyId, string documentId) =>
        Guid.TryParseExact(documentId, "D", out var guid) &&
        _fs.FileExists(_quarantine.XmlPath(companyId, guid));

    /// <summary>
    ///     The hold of an unroutable lease: with holds disabled the lease is left for the server's
    ///     re-offer. Otherwise one hold request is sent; a hold not served or failed lets the lease
    ///     lapse, and configuration failures pause the lane.
    /// </summary>
    private async Task<LeaseOutcome> HoldOrLapseAsync(
        Company company, ApiCaller caller, Ticket lease, RouteDecision routing,
        CancellationToken cancellationToken)
    {
        if (!_options.HoldEnabled)
            return LeaseOutcome.NotAcked;

        var hold = await _api.HoldAsync(caller, lease.DocumentId, lease.AckToken, routing.HoldReason,
            cancellationToken).ConfigureAwait(false);

        if (hold.IsNotServed)
        {
            LogHoldNotServed(_logger, lease.DocumentId);
            return LeaseOutcome.NotAcked;
        }

        switch (hold.Classification.Class)
        {
            case ErrorClass.Accepted:
                RouteSucceeded(company.CompanyId, "hold");
                return LeaseOutcome.Held;
            case ErrorClass.LeaseLost:
                RouteSucceeded(company.CompanyId, "hold");
                return LeaseOutcome.LeaseLost;
            case ErrorClass.Configuration:
                await PauseAsync(company.CompanyId, ConfigurationCode(hold.Classification, hold.HttpStatus),
                    "hold", cancellationToken).ConfigureAwait(false);
                return LeaseOutcome.Paused;
            default:
                LogHoldFailed(_logger, lease.DocumentId, hold.Classification.Class, hold.Classification.Code);
                return LeaseOutcome.NotAcked;
        }
    }

    /// <summary>
    ///     Releases every marked hold of the company at the start of a pass. Returning false ends
    ///     the pass; the configuration pause was already recorded.
    /// </summary>
    private async Task<bool> SweepReleasesAsync(
        Company company, ApiCaller caller, CancellationToken cancellationToken)
    {
        var directory = QuarantineDirectoryOf(company.CompanyId);
        if (!_fs.DirectoryExists(directory)) return true;

        foreach (var file in _fs.ListFiles(directory))
        {
            var marker = Path.GetFileName(file);
            if (!marker.EndsWith(ReleasePendingSuffix, StringComparison.Ordinal) ||
                await ReleaseAsync(company.CompanyId, caller,
                        marker[..^ReleasePendingSuffix.Length], cancellationToken).ConfigureAwait(false))
                continue;

            return false;
        }

        return true;
    }

    /// <summary>
    ///     One release request, settling the marker by its answer: 'not served', a success or a
    ///     client-class answer deletes it; a configuration failure pauses the lane and returns
    ///     false; any other failure keeps it for the next sweep.
    /// </summary>
    private async Task<bool> ReleaseAsync(
        string companyId, ApiCaller caller, string documentId, CancellationToken cancellationToken)
    {
        var release = await _api.ReleaseHoldAsync(caller, documentId, cancellationToken)
            .ConfigureAwait(false);

        if (release.IsNotServed)
        {
            TryDeleteMarker(companyId, documentId);
            return true;
        }

        switch (release.Classification.Class)
        {
            case ErrorClass.Configuration:
                await PauseAsync(companyId, ConfigurationCode(release.Classification, release.HttpStatus),
                    "release", cancellationToken).ConfigureAwait(false);
                return false;
            case ErrorClass.Accepted:
            case ErrorClass.Permanent:
                RouteSucceeded(companyId, "release");
                TryDeleteMarker(companyId, documentId);
                return true;
            default:
                LogReleaseFailed(_logger, documentId, release.Classification.Class, release.Classification.Code);
                return true;
        }
    }

    /// <summary>
    ///     Writes the document's zero-byte release marker into the quarantine folder; a file
    ///     fault is alerted and returns false.
    /// </summary>
    private async Task<bool> TryMarkReleasePendingAsync(string companyId, string documentId,
        CancellationToken cancellationToken)
    {
        var directory = QuarantineDirectoryOf(companyId);
        try
        {
            _fs.CreateDirectory(directory);
            await _fs.WriteDurableAsync(FileNaming.JoinUnderRoot(directory, documentId + ReleasePendingSuffix),
                ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
        {
            await AlertAsync(FileFaultClassifier.Code(kind), companyId, AlertSeverity.Error, cancellationToken)
                .ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>Best-effort: a marker already gone is what deletion wanted.</summary>
    private void TryDeleteMarker(string companyId, string documentId)
    {
        try
        {
            _fs.DeleteFile(FileNaming.JoinUnderRoot(QuarantineDirectoryOf(companyId),
                documentId + ReleasePendingSuffix));
        }
        catch (Exception exception) when (
            FileFaultClassifier.TryClassify(exception, out var kind))
        {
            LogMarkerNotDeleted(_logger, documentId, FileFaultClassifier.Code(kind));
        }
    }

    /// <summary>The unresolved quarantine row of a document leased by the company, if any.</summary>
    private async Task<QuarantineItemRow?> FindUnresolvedQuarantineAsync(
        string leasingCompanyId, string documentId, CancellationToken cancellationToken)
    {
        await using var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = await QuarantineItemRepository.ListUnresolvedAsync(reader, cancellationToken).ConfigureAwait(false);
        return rows.FirstOrDefault(q =>
            string.Equals(q.LeasingCompanyId, leasingCompanyId, StringComparison.Ordinal) &&
            string.Equals(q.DocumentId, documentId, StringComparison.Ordinal));
    }

    private async Task<bool> IsStoredAsync(string companyId, string documentId, CancellationToken cancellationToken)
    {
        await using var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false);
        return await InboundItemRepository.FindAsync(reader, companyId, documentId, cancellationToken)
            .ConfigureAwait(false) is not null;
    }

    /// <summary>
    ///     The diagnostic code of a quarantine read or admission failure; a hash mismatch names
    ///     itself, file faults by their classification.
    /// </summary>
    private static string? FaultCode(Exception exception) => exception switch
    {
        InvalidDataException => "xml_sha256_mismatch",
        var other when FileFaultClassifier.TryClassify(other, out var kind) => FileFaultClassifier.Code(kind),
        _ => null,
    };

    private string QuarantineDirectoryOf(string companyId) => _quarantine.DirectoryOf(companyId);

    /// <summary>
    ///     Stores one document: unwraps the envelope, writes the XML into the target's inbound
    ///     folder, and commits the inbound row, its status outbox entry and the resolution of a
    ///     quarantine row in one transaction. Unusable content is reported as unstorable; a file
    ///     fault is alerted and reported as a failure.
    /// </summary>
    private async Task<StoreResult> StoreAsync(LeasedItem item, RoutingTarget target, ReadOnlyMemory<byte> xml,
        long? quarantineRowId, CancellationToken cancellationToken)
    {
        var company = item.Company;

        EnvelopeOutcome envelope;
        ReadOnlyMemory<byte> invoice;
        try
        {
            envelope = PeppolEnvelope.Unwrap(xml, out invoice);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return StoreResult.Unstorable("inbound_metadata_incomplete");
        }

        if (envelope == EnvelopeOutcome.TooLarge)
            return StoreResult.Unstorable("xml_too_large");

        var invoiceNumber = envelope == EnvelopeOutcome.Valid ? InvoiceFields.ReadInvoiceId(invoice) : null;
        if (item.TransmissionId is null || item.SenderParticipantId is null || item.ReceiverParticipantId is null ||
            invoiceNumber is null || invoiceNumber.Length > MaxInvoiceNumberLength)
            return StoreResult.Unstorable("inbound_metadata_incomplete");

        var now = _time.GetUtcNow();
        var delivery = new InboundDelivery(company, target.Module, target.Dic, item.DocumentGuid,
            item.TransmissionId, item.SenderParticipantId, item.ReceiverParticipantId,
            SenderNameComponent(item.SenderParticipantId), invoiceNumber, item.ContentSha256, xml, now, invoice);

        await _preWrite.BeforeWriteAsync(company.CompanyId, cancellationToken).ConfigureAwait(false);

        InboundWriteResult written;
        try
        {
            written = await _writer.WriteAsync(delivery,
                    (name, token) => XmlNameInUseAsync(company.CompanyId, target, name, token), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
        {
            await AlertAsync(FileFaultClassifier.Code(kind), company.CompanyId, AlertSeverity.Error,
                cancellationToken).ConfigureAwait(false);
            return StoreResult.Failed;
        }
        catch (InboundEnvelopeException exception)
        {
            return StoreResult.Unstorable(exception.Outcome == EnvelopeOutcome.TooLarge
                ? "xml_too_large"
                : "inbound_metadata_incomplete");
        }
        catch (InvalidOperationException)
        {
            return StoreResult.Unstorable("inbound_metadata_incomplete");
        }

        _crash.Hit(CrashBeforeCommit);
        var manifest = written.Manifest;
        var statusEvent = StatusEvents.InboundStored(company, written.Branch, item.DocumentGuid,
            manifest.InvoiceNumber, InboundSequence, now, null);

        await using (var unit = await _queue.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            await InboundItemRepository.InsertStoredAsync(unit,
                    new NewInboundItem(company.CompanyId, item.DocumentId, item.TransmissionId,
                        item.SenderParticipantId, item.ReceiverParticipantId, item.ContentSha256,
                        written.Branch.Module, written.Branch.Dic, manifest.IssueDate,
                        manifest.IssueDate.HasValue ? YearSource.IssueDate : YearSource.ReceptionDate,
                        manifest.InvoiceNumber, written.XmlFileName),
                    now, cancellationToken)
                .ConfigureAwait(false);
            await StatusOutboxRepository.TryEnqueueAsync(unit,
                    Draft(company, written.Branch, item.DocumentId, statusEvent.StatusEventId,
                        manifest.InvoiceNumber, now),
                    now, cancellationToken)
                .ConfigureAwait(false);
            if (quarantineRowId is { } rowId)
                await QuarantineItemRepository.MarkResolvedAsync(unit, rowId, now, cancellationToken)
                    .ConfigureAwait(false);
            await unit.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        LogStored(_logger, item.DocumentId, written.Outcome == InboundWriteOutcome.AlreadyPresent);
        _writer.ClearIntent(item.DocumentGuid);
        _crash.Hit(CrashAfterCommit);
        await FlushStatusEventsCoreAsync(cancellationToken).ConfigureAwait(false);
        return StoreResult.Done;
    }

    private static bool IsContentQuarantine(string reasonCode) =>
        reasonCode is "inbound_metadata_incomplete" or "xml_too_large";

    /// <summary>Writes the pending inbound status files; serialized with the passes.</summary>
    public async Task<int> FlushStatusEventsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await FlushStatusEventsCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Acknowledgement observation over every company.</summary>
    public Task<int> ObserveAcknowledgementsAsync(CancellationToken cancellationToken) =>
        ObserveAcknowledgementsAsync(null, cancellationToken);

    /// <summary>
    ///     Acknowledgement observation: stored documents the receiving ERP acknowledged are
    ///     marked acknowledged; a company with a document unacknowledged for longer than
    ///     <see cref="NotAcknowledgedAfter" /> gets one alert until it clears.
    /// </summary>
    public async Task<int> ObserveAcknowledgementsAsync(Company? company, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<InboundItemRow> stored;
            await using (var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                stored = await InboundItemRepository.ListStoredAsync(reader, company?.CompanyId, cancellationToken)
                    .ConfigureAwait(false);
            }

            var acknowledged = 0;
            var now = _time.GetUtcNow();
            var stale = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in stored)
            {
                if (_ackObserver.Observe(BranchOf(row), row.XmlFileName, AckKind.InboundInvoice) != AckState.Acknowledged)
                {
                    if (now - (row.StoredAtUtc ?? row.ReceivedAtUtc) >= NotAcknowledgedAfter)
                        stale.Add(row.CompanyId);
                    continue;
                }

                await using (var unit = await _queue.BeginAsync(cancellationToken).ConfigureAwait(false))
                {
                    await InboundItemRepository.MarkAcknowledgedAsync(unit, row.Id, _time.GetUtcNow(),
                        cancellationToken).ConfigureAwait(false);
                    await unit.CommitAsync(cancellationToken).ConfigureAwait(false);
                    acknowledged++;
                }
            }

            await AlertNotAcknowledgedAsync(company, stored, stale, cancellationToken).ConfigureAwait(false);
            return acknowledged;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task AlertNotAcknowledgedAsync(Company? company, IReadOnlyList<InboundItemRow> stored,
        HashSet<string> stale, CancellationToken cancellationToken)
    {
        var companies = company is not null
            ? new HashSet<string> { company.CompanyId }
            : stored.Select(r => r.CompanyId).Concat(_notAcknowledgedAlerted.Keys)
                .ToHashSet(StringComparer.Ordinal);

        foreach (var companyId in companies)
        {
            if (!stale.Contains(companyId))
                _notAcknowledgedAlerted.TryRemove(companyId, out _);
            else if (_notAcknowledgedAlerted.TryAdd(companyId, 0))
                await AlertAsync("inbound_not_acknowledged", companyId, AlertSeverity.Error, cancellationToken)
                    .ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Writes the pending inbound-stored status files of the outbox and marks each written;
    ///     a file fault stops the flush until the next pass. Returns the number written.
    /// </summary>
    private async Task<int> FlushStatusEventsCoreAsync(CancellationToken cancellationToken)
    {
        var written = 0;
        await using var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false);
        var pending = await StatusOutboxRepository.ListPendingAsync(reader, 10000, cancellationToken)
            .ConfigureAwait(false);

        foreach (var row in pending)
        {
            var draft = row.Draft;
            if (draft is null || draft.Direction != Direction.Inbound || draft.Axis != Axis.InboundReceive ||
                draft.DocumentId is not { } documentId)
                continue;

            var company = _layout.Companies
                .FirstOrDefault(c => string.Equals(c.CompanyId, draft.CompanyId, StringComparison.Ordinal));
            if (company is null) continue;

            var item = await InboundItemRepository.FindAsync(reader, company.CompanyId, documentId, cancellationToken)
                .ConfigureAwait(false);
            if (item is null || !Guid.TryParseExact(documentId, "D", out var documentGuid)) continue;

            var branch = BranchOf(item);
            var statusEvent = StatusEvents.InboundStored(company, branch, documentGuid,
                draft.InvoiceNumber ?? item.InvoiceNumber ?? string.Empty, draft.Sequence, draft.ObservedAtUtc, null);
            if (!string.Equals(statusEvent.StatusEventId, draft.StatusEventId, StringComparison.Ordinal)) continue;

            try
            {
                await _statusWriter.WriteAsync(MasterFolder.Status, branch,
                    item.XmlFileName[..^XmlSuffix.Length], statusEvent, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
            {
                LogStatusWriteFailed(_logger, FileFaultClassifier.Code(kind));
                return written;
            }

            await using (var unit = await _queue.BeginAsync(cancellationToken).ConfigureAwait(false))
            {
                await StatusOutboxRepository.MarkWrittenAsync(unit, row.Id, _time.GetUtcNow(), cancellationToken)
                    .ConfigureAwait(false);
                await unit.CommitAsync(cancellationToken).ConfigureAwait(false);
                written++;
            }
        }

        return written;
    }

    private static StatusOutboxDraft Draft(Company company, ErpBranch branch, string documentId,
        string statusEventId, string invoiceNumber, DateTimeOffset observedAtUtc) =>
        new(
            StatusEventId: statusEventId,
            CompanyId: company.CompanyId,
            BranchModule: branch.Module,
            BranchDic: branch.Dic,
            Kind: StatusEventKind.State,
            Direction: Direction.Inbound,
            Mode: company.Mode,
            ErpDocumentId: null,
            InvoiceNumber: invoiceNumber,
            IdempotencyKey: null,
            DocumentId: documentId,
            InvoiceUuid: null,
            Axis: Axis.InboundReceive,
            State: AxisState.Stored,
            ConfirmedByRecipient: false,
            ReasonCode: null,
            ReasonLabelSk: null,
            ReasonLabelEn: null,
            OccurredAtUtc: null,
            ObservedAtUtc: observedAtUtc,
            Sequence: InboundSequence);

    /// <summary>One XML file name claimed by another document under the same branch directory.</summary>
    private async Task<bool> XmlNameInUseAsync(string companyId, RoutingTarget target, string xmlFileName,
        CancellationToken cancellationToken)
    {
        await using var reader = await _queue.OpenReaderAsync(cancellationToken).ConfigureAwait(false);
        return await InboundItemRepository
            .XmlFileNameInUseAsync(reader, companyId, target.Module, target.Dic, xmlFileName, cancellationToken)
            .ConfigureAwait(false);
    }

    private ErpBranch BranchOf(InboundItemRow row)
    {
        var year = row.IssueDate is { } issued ? issued.Year : _layout.YearOf(row.ReceivedAtUtc);
        return new ErpBranch(year, row.Module, row.Dic);
    }

    /// <summary>
    ///     The sender-name component of an inbound file name: the 10-digit identifier following
    ///     the <c>0245:</c> scheme prefix when the sender participant id carries one, the
    ///     participant id otherwise.
    /// </summary>
    internal static string SenderNameComponent(string senderParticipantId)
    {
        const string SirenPrefix = "0245:";
        if (senderParticipantId.StartsWith(SirenPrefix, StringComparison.Ordinal))
        {
            var value = senderParticipantId[SirenPrefix.Length..];
            if (value.Length == 10 && value.All(char.IsAsciiDigit))
                return value;
        }

        return senderParticipantId;
    }

    private sealed record RouteDecision(RoutingTarget? Target, string Code, InboundHoldReason HoldReason);

    private sealed record Ticket(QueueAnswer Answer, string DocumentId, string AckToken);

    private sealed record LeasedItem(Company Company, string DocumentId, Guid DocumentGuid, string? TransmissionId,
        string? SenderParticipantId, string? ReceiverParticipantId, string ContentSha256);

    private sealed class Tally
    {
        private int _stored;
        private int _acked;
        private int _quarantined;
        private int _held;
        private int _notAcked;

        public void Add(LeaseOutcome outcome)
        {
            switch (outcome)
            {
                case LeaseOutcome.StoredAndAcked:
                    _stored++;
                    _acked++;
                    break;
                case LeaseOutcome.DeduplicatedAndAcked:
                    _acked++;
                    break;
                case LeaseOutcome.StoredNotAcked:
                    _stored++;
                    _notAcked++;
                    break;
                case LeaseOutcome.StoredLeaseLost:
                    _stored++;
                    break;
                case LeaseOutcome.Quarantined:
                    _quarantined++;
                    _notAcked++;
                    break;
                case LeaseOutcome.Held:
                    _quarantined++;
                    _held++;
                    break;
                case LeaseOutcome.NotAcked:
                    _notAcked++;
                    break;
            }
        }

        public InboundPassResult End(InboundPassEnd end, TimeSpan next, string? code) =>
            new(end, _stored, _acked, _quarantined, _held, _notAcked, next, code);
    }

    private readonly record struct StoreResult(bool Stored, string? UnstorableCode)
    {
        public static StoreResult Done => new(true, null);

        public static StoreResult Failed => new(false, null);

        public static StoreResult Unstorable(string code) => new(false, code);
    }

    private enum LeaseOutcome
    {
        StoredAndAcked = 0,
        DeduplicatedAndAcked = 1,
        StoredNotAcked = 2,
        Quarantined = 3,
        Held = 4,
        NotAcked = 5,
        LeaseLost = 6,
        StoredLeaseLost = 7,
        Paused = 8,
    }
}
