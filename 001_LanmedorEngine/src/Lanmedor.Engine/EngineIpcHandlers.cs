using Microsoft.Extensions.Logging;
using Lanmedor.Api;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Core.Disk;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Lanes;
using Lanmedor.Engine.Monitoring.Lanes;
using Lanmedor.FileContract;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using ApiWire = Lanmedor.Api.Wire;
using DiskLevel = Lanmedor.Core.Disk.DiskLevel;
using DomainMode = Lanmedor.Core.Domain.CompanyMode;

namespace Lanmedor.Engine;

/// <summary>
/// The engine's real answers over the IPC surface: <see cref="GetStateAsync"/> /
/// subscribe-replay reads the lane store, the disk watcher's last judgement,
/// the update state, and the degraded reason; the breaker reset is a
/// maintenance change proposal; the key test runs the same discovery a
/// save-time probe would, without touching the custody. State-style reads
/// are served even with the engine degraded (§03). The diagnostic queries —
/// the connection self-check and the live dic branch discovery (§2.5.7.1/
/// .2) — are answered here as well.
/// </summary>
internal sealed partial class EngineIpcHandlers : IRpStateProvider, ICompanyKeyTester, ICompanyBreakerControl, IUpdatePostponeControl, IRpDiagnostics
{
    private readonly ResidentAgentRuntime _runtime;
    private readonly ILogger _logger;
    private readonly ConnectionCheck _connectionCheck;

    /// <summary>
    /// Reason code for the case the discovery cannot answer (§03): the
    /// server's discovery response carries no recognizable mode token, so
    /// the refusal rule has no honest tag to compare. Never guessed as
    /// live — the tray's key-test message maps this code.
    /// </summary>
    internal const string KeyModeUnknownCode = "key_mode_unknown";

    public EngineIpcHandlers(ResidentAgentRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        _runtime = runtime;
        _logger = runtime.CreateLogger<EngineIpcHandlers>();
        _connectionCheck = new ConnectionCheck(runtime, this);
    }

    public Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken)
    {
        // Snapshot the references once: the workers (and their fields) are
        // assigned later in startup and the degraded shape swaps Settings
        // to null mid-flight; every read below goes through the local
        // snapshot, never the runtime properties directly.
        RpSettingsV1? settings = _runtime.Settings?.Current;
        WorkerSet? workers = _runtime.Workers;
        HealthV1? health = workers?.LastHealth;

        var lanes = (settings?.Companies ?? [])
            .Select(c =>
            {
                CompanyLaneState state = _runtime.Lanes?.Get(c.CompanyId) ?? new CompanyLaneState(c.CompanyId);
                return new CompanyLaneSnapshot(
                    c.CompanyId,
                    c.Mode,
                    state.IsOutboundPaused,
                    state.IsInboundPaused,
                    state.PauseCode,
                    // The server's reported key expiry (concept.md §4.9,
                    // §8.3) — the identity worker's condition slot is the
                    // freshest source, the settings value the starting
                    // point before the first identity read; the tray's
                    // key_expiring card and client.expiry_warning=7d
                    // notification read it from this single read.
                    workers?.KeyExpiry.LastKnownExpiry(c.CompanyId) ?? c.KeyExpiresAt,
                    // The §4.8 breaker source: null when no lane store is
                    // wired at all (an unknown answer is not a false negative).
                    _runtime.Lanes is null
                        ? null
                        : state.Pauses.ContainsKey(PauseReason.IdentityBreaker));
            })
            .ToList();

        DateTimeOffset readAt = _runtime.TimeNow();

        // A staged bundle awaiting its hand-off reads as Paused (§03).
        bool updatePending = workers?.Update.IsPending is true;

        HealthSelfCheckV1? selfCheck = workers?.SelfCheckResult;
        IReadOnlyList<string>? failedChecks = selfCheck is null
            ? null
            : [.. selfCheck.FailedChecks.Select(ConnectionCheck.WireName)];

        GetStateResult result = new(
            GeneratedAtUtc: readAt,
            Companies: lanes,
            DiskLevel: workers?.LastDiskLevel ?? DiskLevel.Ok,
            UpdatePending: updatePending,
            // Reason code from the runtime (the §12.9 schema code or the §14.3/
            // §14.3.1 lock/lease code) plus, for the two settings codes, the
            // captured errors for a plain-language message (concept.md §9.13
            // "settings.banner" key). Null reasons carry null errors.
            DegradedReasonCode: _runtime.DegradedReasonCode,
            DegradedDetails: _runtime.DegradedReasonCode is null ? null : _runtime.DegradedSettingsErrors,
            QueueSize: health?.QueueSize,
            OldestItemAgeSeconds: health?.OldestItemAgeSeconds,
            // The §4.10 snapshot has no wire path into the tray's health-card
            // inputs; free space (§12.8) is the shipped proxy signal — the
            // tighter of the two volumes. Null before the first snapshot.
            DiskFreePercent: health is null
                ? null
                : Math.Min(health.Volumes.Root.FreePercent, health.Volumes.RpData.FreePercent),
            LastSuccessfulConnectionAtUtc: health?.LastSuccessfulConnectionAtUtc,
            LastSuccessfulTransferAtUtc: health?.LastSuccessfulTransferAtUtc,
            // The §8.2 stranded case (§14.3).
            UpdateTrustMissing: workers?.Update.PublisherMissing,
            FailedSelfChecks: failedChecks);
        // The §8.2 case: live writable_by_other evidence whose owner is active on another host
        // (it would refuse takeover today) — the tray's recoverable-startup text, not "check the
        // path" (it may fix itself once that host shuts down) and not the 72708 install-cred path.
        RootOwnerObservation? liveRoot = workers?.Lease.State == RootOwnership.OwnedElsewhere ? workers.Lease.Observe() : null;
        result = result with { RootOwner = liveRoot is null ? null : new RootOwnerInfo(liveRoot.Host, liveRoot.Active, liveRoot.TakeoverPossible) };
        return Task.FromResult(result);
    }

    public async Task<TestCompanyKeyResult> TestAsync(
        TestCompanyKeyRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CompanyId);
        // An empty field is form input state, not a refusal the server
        // adjudicates (concept.md §4.8) — answered locally with the same
        // plain message the wizard shows.
        if (string.IsNullOrWhiteSpace(request.Key))
        {
            return new TestCompanyKeyResult(
                Ok: false,
                RefusalCode: "key_empty",
                Mode: null,
                Identity: null,
                LaneWarnings: null);
        }

        return await ProbeKeyAsync(
            request.CompanyId, new SecretString(request.Key), request.ExpectedMode, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The shared single-key probe behind both the settings-screen test
    /// (<see cref="TestAsync"/>) and the wizard's server-bound inputs stage
    /// (<c>Wizard/KeyInput</c>): the discovery capabilities call with the
    /// typed key, the §4.8 expected-mode refusal rule (needs
    /// <paramref name="expectedMode"/> — pass <c>live</c> for the settings
    /// probe, which has no field to apply the rule for), and the §4.9
    /// scope advisory on the identity read. The probe is the main-instance
    /// egress like every API call (concept.md §4.9.3/.4; sandbox needs no
    /// extra permission).
    /// </summary>
    internal async Task<TestCompanyKeyResult> ProbeKeyAsync(
        string companyId, SecretString key, CompanyMode expectedMode, CancellationToken cancellationToken)
    {
        // The expected mode rides the caller (concept.md §14.3.3).
        DomainMode expected = expectedMode == CompanyMode.Sandbox ? DomainMode.Sandbox : DomainMode.Live;
        ApiCaller caller = new(companyId, key, expected);
        TestCompanyKeyResult? result = await _runtime.WithApiAsync(
            async api =>
            {
                // The discovery call itself is the first egressing act
                // (§4.9.3); everything after it (identity read, scopes, mode
                // bind) is the same key's message budget (§4.9.4).
                ApiResult<ApiWire.Capabilities> discovery =
                    await api.GetCapabilitiesAsync(caller, cancellationToken).ConfigureAwait(false);

                if (!discovery.IsAccepted || discovery.Value is not { } capabilities)
                {
                    return new TestCompanyKeyResult(false, RefusalOf(discovery.Classification), null, null, null);
                }

                if (ParseMode(capabilities.Mode) is not { } configured)
                {
                    // An unrecognized token is not evidence of anything; no
                    // honest configured target, no match verdict.
                    return new TestCompanyKeyResult(false, KeyModeUnknownCode, null, null, null);
                }

                CompanyMode wireMode = configured == DomainMode.Sandbox ? CompanyMode.Sandbox : CompanyMode.Live;
                // The §4.8 proposal refusal rule, the server's HTTP 422 twin.
                if (LaneModeRule.RefuseKey(expected, configured) is { } refusal)
                {
                    return new TestCompanyKeyResult(false, refusal, wireMode, null, null);
                }

                // The account-scope GET is account-scoped access — the same
                // credential must also pass the scope advisory (concept.md
                // §4.9): an account-scope 403 is the key's information ceiling
                // (info), not a refusal; missing invoice-write scope is a
                // warning. Neither depends on any ledger verification beyond
                // this read, so the probe may surface them pre-verification.
                ApiResult<ApiWire.AccountIdentity> identity =
                    await api.GetAccountIdentityAsync(caller, cancellationToken).ConfigureAwait(false);
                ApiWire.AccountIdentity? keyIdentity = identity.IsAccepted ? identity.Value : null;
                // Probe-side advisory mirror: the lane store's classifier
                // decides the information ceiling (§4.9.5), the §2.6.8.3
                // catalog table the warnings.
                IReadOnlyList<string> warnings = CompanyLaneStore.IsAccountScopeRefusal(identity)
                    ? ["account_scope_missing"]
                    : KeyScopeRule.LaneWarnings(keyIdentity?.Credential?.Scopes);
                return new TestCompanyKeyResult(true, null, wireMode, keyIdentity is null ? null : Map(keyIdentity), warnings);
            },
            cancellationToken)
            .ConfigureAwait(false);

        return result ?? new TestCompanyKeyResult(false, "server_url_invalid", null, null, null);
    }

    public Task<ResetBreakerResult> ResetAsync(
        string companyId,
        ChangeActor proposer,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(companyId);
        ArgumentNullException.ThrowIfNull(proposer);

        // Before the proposal: a lane that is not (or no longer) configured,
        // or an engine without a lane store or settings, refuses the button
        // instead of logging a reset that has nothing to act on (§03
        // maintenance verb).
        if (_runtime.Lanes is null
            || _runtime.Settings is not { } settings
            || !settings.Current.Companies.Any(c =>
                string.Equals(c.CompanyId, companyId, StringComparison.Ordinal)))
        {
            return Task.FromResult(new ResetBreakerResult(null, "company_unknown"));
        }

        // Maintenance verb (§9.14.2): the lane clear is the apply action of
        // the confirmed proposal, recorded in the change log — not a
        // setting file change, so no file fields.
        ProposeResult proposed =
            settings.ProposeBreakerReset(companyId, proposer);
        return Task.FromResult(new ResetBreakerResult(proposed.Proposal, proposed.RefusalCode));
    }

    /// <summary>
    /// The confirmed apply of a breaker reset (concept.md §11.4.4): the
    /// durable lane clear, then the log line.
    /// </summary>
    internal async Task<string?> ExecuteBreakerResetAsync(string companyId, CancellationToken cancellationToken)
    {
        CompanyLaneStore? lanes = _runtime.Lanes;
        if (lanes is null)
        {
            return "company_unknown";
        }

        await lanes
            .UpdateAsync(companyId, state => state.ResetBreaker(), cancellationToken)
            .ConfigureAwait(false);
        LogBreakerReset(companyId);
        return null;
    }

    public Task<DiscoverBranchesResult> DiscoverBranchesAsync(
        DiscoverBranchesRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(
            BranchDiscovery.Discover(_runtime.FileSystem, _runtime.Settings?.Current.Root, request.Dic));
    }

    public Task<RunConnectionCheckResult> RunConnectionCheckAsync(
        RunConnectionCheckRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _connectionCheck.RunAsync(request.CompanyId, cancellationToken);
    }

    public Task<PostponeUpdateResult> PostponeAsync(CancellationToken cancellationToken)
    {
        WorkerSet? workers = _runtime.Workers;
        return workers is null
            ? Task.FromResult(new PostponeUpdateResult(false, null, "update_nothing_staged"))
            : workers.Update.PostponeAsync(cancellationToken);
    }

    /// <summary>
    /// The wire refusal tag for a classified failure — its catalog code —
    /// falling back to the two classes whose tags are fixed (concept.md
    /// §2.6.8.6): the tray's key-test message maps these codes.
    /// </summary>
    private static string RefusalOf(Classification classification) => classification.Code
        ?? (classification.Class == ErrorClass.Configuration
            ? "invalid_integration_credential"
            : "server_unreachable");

    /// <summary>Maps the wire token to the domain mode; unknown tokens are null (never guessed live).</summary>
    private static DomainMode? ParseMode(string? mode) => mode switch
    {
        "live" => DomainMode.Live,
        "sandbox" => DomainMode.Sandbox,
        _ => null,
    };

    /// <summary>
    /// Maps a discovered key identity to the UI shape. A missing tenant is a
    /// null <see cref="KeyIdentityInfo.Tenant"/> — no opaque-id fallback
    /// (§03): real identity is never substituted.
    /// </summary>
    private static KeyIdentityInfo Map(ApiWire.AccountIdentity identity) => new(
        TenantName: identity.Tenant?.Name,
        Dic: identity.Tenant?.Dic,
        ParticipantIds: [.. identity.ParticipantIdentifiers ?? []],
        ExpiresAtUtc: identity.Credential?.ExpiresAt);

    [LoggerMessage(
        EventId = 13501,
        Level = LogLevel.Information,
        Message = "Identity breaker reset for company {CompanyId} (confirmed change, recorded in the change log)")]
    private partial void LogBreakerReset(string companyId);

}
