using System.Collections.Immutable;
using Lanmedor.Core.Domain;

namespace Lanmedor.Core.Lanes;

/// <summary>
/// The recorded reason a lane — or the whole company — is paused. The breaker reason is written by the drain
/// when a send mints the Identifier Breaker trigger; <see cref="Configuration"/> is written by the start-up probe
/// when the orchestrator reports the configuration unresolved (§3.3); ModeMismatch is written by the
/// credential-change classification (§8.2).
/// </summary>
public enum PauseReason
{
    /// <summary>The Identifier Breaker; clearing it is a human act (ResetBreaker).</summary>
    IdentityBreaker,

    /// <summary>The bound test/live key does not match the agent's mode; recovered by key replacement.</summary>
    ModeMismatch,

    /// <summary>The orchestrator reports the configuration unresolved; recovered by the next probe.</summary>
    Configuration,

    /// <summary>The orchestrator reports the outbound lane's configuration unresolved; the inbound lane's is a
    /// separate fact the probe must reach independently.</summary>
    OutboundConfiguration,

    /// <summary>The orchestrator reports the inbound lane's configuration unresolved; the outbound lane's is a
    /// separate fact the probe must reach independently.</summary>
    InboundConfiguration,
}

/// <summary>One pause: why, the stable code the agent reads on inspect, and when it was written.</summary>
public sealed record LanePause(PauseReason Reason, string Code, DateTimeOffset SinceUtc)
{
    /// <summary>
    /// The lane route an outbound configuration pause belongs to. Null for reasons written before lane
    /// routes existed — they stay whole-lane-coupled, because the old persisted file is honored as stored.
    /// </summary>
    public string? Route { get; init; }
}

/// <summary>
/// The per-company lane state — an immutable value the drain (single writer) replaces by reference; the backing
/// store persists it atomically (Section 9: "atomic file updates"). Empty <see cref="Pauses"/> is the clean state.
/// </summary>
public sealed record CompanyLaneState
{
    public CompanyLaneState(string companyId)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        CompanyId = companyId;
    }

    public string CompanyId { get; }

    public ImmutableDictionary<PauseReason, LanePause> Pauses { get; private init; } =
        ImmutableDictionary<PauseReason, LanePause>.Empty;

    /// <summary>Outbound is paused — either lane's configuration pause covers it (the company-wide one is
    /// <see cref="PauseReason.Configuration"/>, the wire's whole-account scope).</summary>
    public bool IsOutboundPaused => OutboundPause is not null;

    /// <summary>Inbound is paused (ModeMismatch, Configuration, InboundConfiguration).</summary>
    public bool IsInboundPaused => InboundPause is not null;

    /// <summary>Anything suspends dispatch (inspect's "paused" flag).</summary>
    public bool IsAnyPaused => Pauses.Count > 0;

    /// <summary>The pause that holds the outbound lane, if any — the shared reasons dominate a lane's own,
    /// which is what in-flight message matching already does for a company-wide pause.</summary>
    public LanePause? OutboundPause => First(
        PauseReason.IdentityBreaker, PauseReason.ModeMismatch,
        PauseReason.Configuration, PauseReason.OutboundConfiguration);

    /// <summary>The pause that holds the inbound lane, if any.</summary>
    public LanePause? InboundPause => First(
        PauseReason.ModeMismatch, PauseReason.Configuration, PauseReason.InboundConfiguration);

    /// <summary>The most relevant pause code for inspect/exceptions: the outbound lane's, else the inbound lane's.</summary>
    public string? PauseCode => (OutboundPause ?? InboundPause)?.Code;

    /// <summary>The outbound lane's pause code, if any.</summary>
    public string? OutboundPauseCode => OutboundPause?.Code;

    /// <summary>The inbound lane's pause code, if any.</summary>
    public string? InboundPauseCode => InboundPause?.Code;

    /// <summary>
    /// True when the lane's only pause is that lane's own configuration reason — the route-scoped case, in
    /// which a probe owed to one lane is decided independently of the other (PayloadRoute: a Peppol
    /// workspace makes no route structural, so the outbound and inbound routes can be configuration-paused
    /// independently).
    /// </summary>
    public bool IsOnlyLaneConfigurationPaused(LaneKind lane)
    {
        var pause = lane == LaneKind.Outbound ? OutboundPause : InboundPause;
        return pause?.Reason == LaneReason(lane);
    }

    /// <summary>The route a lane's configuration pause is held for, when it was written route-scoped.</summary>
    public string? LaneConfigurationRoute(LaneKind lane) =>
        Pauses.GetValueOrDefault(LaneReason(lane))?.Route;

    /// <summary>The immutable successor with a company configuration pause added (no-op when already paused for
    /// one). <paramref name="nowUtc"/> is the single clock read the caller took.</summary>
    public CompanyLaneState PauseForConfiguration(string code, DateTimeOffset nowUtc) =>
        With(PauseReason.Configuration, code, nowUtc);

    /// <summary>
    /// The immutable successor with one lane's configuration pause added, held for the lane <paramref name="route"/>
    /// the orchestrator resolved — the two lanes can hold different routes (PayloadRoute), so the route is recorded
    /// per pause, not company-wide.
    /// </summary>
    public CompanyLaneState PauseLaneForConfiguration(LaneKind lane, string code, string route, DateTimeOffset nowUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(route);
        return With(LaneReason(lane), code, nowUtc, route);
    }

    /// <summary>
    /// The immutable successor after one outbound send succeeded on a lane route: a recorded route-scoped
    /// pause for THAT route is liftable evidence (the route the orchestrator delivered on). A pause for a
    /// different route is not touched, and a pause with no recorded route (an old persisted file) is lifted
    /// by any route.
    /// </summary>
    public CompanyLaneState OnLaneRouteSucceeded(LaneKind lane, string route)
    {
        ArgumentException.ThrowIfNullOrEmpty(route);
        var reason = LaneReason(lane);
        if (!Pauses.TryGetValue(reason, out var pause)
            || (pause.Route is not null && !string.Equals(pause.Route, route, StringComparison.Ordinal)))
        {
            return this;
        }

        return this with { Pauses = Pauses.Remove(reason) };
    }

    /// <summary>
    /// The immutable successor with an unexamined lane-local configuration pause restored unchanged. Only the
    /// two lane-local reasons are restorable — breaker, identity, and whole-company state reach this value
    /// through their own dedicated writers.
    /// </summary>
    public CompanyLaneState RestoreLanePause(LanePause pause)
    {
        ArgumentNullException.ThrowIfNull(pause);
        if (pause.Reason is not (PauseReason.OutboundConfiguration or PauseReason.InboundConfiguration))
        {
            throw new ArgumentException(
                "Only a lane-local configuration pause is restored as stored.", nameof(pause));
        }

        ArgumentException.ThrowIfNullOrEmpty(pause.Code);
        return Pauses.ContainsKey(pause.Reason)
            ? this
            : this with { Pauses = Pauses.Add(pause.Reason, pause) };
    }

    public CompanyLaneState TripBreaker(string code, DateTimeOffset nowUtc) =>
        With(PauseReason.IdentityBreaker, code, nowUtc);

    /// <summary>
    /// The immutable successor written when the key's mode does not match the agent's: no traffic against the wrong
    /// credential. Recovered by key replacement and reconciliation.
    /// </summary>
    public CompanyLaneState PauseForModeMismatch(DateTimeOffset nowUtc) =>
        With(PauseReason.ModeMismatch, LaneModeRule.ModeMismatchCode, nowUtc);

    /// <summary>
    /// The immutable successor after a key replacement (§5.7): the credential changed, so the configuration and
    /// mode pauses are discarded. The Identifier Breaker is kept; clearing it stays a human act.
    /// </summary>
    public CompanyLaneState OnKeyReplaced() => this with
    {
        Pauses = Pauses.Remove(PauseReason.Configuration)
            // A route identity may have disappeared with that credential or order address.
            .Remove(PauseReason.InboundConfiguration)
            .Remove(PauseReason.OutboundConfiguration)
            .Remove(PauseReason.ModeMismatch),
    };

    /// <summary>The best-effort lock-independent recorder used only by the direct key setter. The orchestrator's
    /// drain-owned key apply discards evidence with its own store-held preflight in one transaction.</summary>
    public CompanyLaneState ClearConfigurationPause() =>
        this with { Pauses = Pauses.Remove(PauseReason.Configuration) };

    /// <summary>The immutable successor after a human clears the breaker from the bound operator identity.</summary>
    public CompanyLaneState ResetBreaker() =>
        this with { Pauses = Pauses.Remove(PauseReason.IdentityBreaker) };

    private static PauseReason LaneReason(LaneKind lane) =>
        lane == LaneKind.Outbound ? PauseReason.OutboundConfiguration : PauseReason.InboundConfiguration;

    private LanePause? First(params PauseReason[] order)
    {
        foreach (var reason in order)
        {
            if (Pauses.TryGetValue(reason, out var pause))
            {
                return pause;
            }
        }

        return null;
    }

    private CompanyLaneState With(PauseReason reason, string code, DateTimeOffset nowUtc, string? route = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        return Pauses.ContainsKey(reason)
            ? this
            : this with { Pauses = Pauses.Add(reason, new LanePause(reason, code, nowUtc) { Route = route }) };
    }
}

/// <summary>
/// The configuration probe's per-company quiet period — lane policy, not store-mechanics (EC). It spaces the probe
/// after a FAILURE so a down orchestrator is probed at a capped, backing-off cadence; the cadence RESETS when the
/// cooldown ITSELF lifts (<see cref="Reset"/>), so a later re-pause is fresh. Held in memory by the composition
/// root; a process restart starts every company afresh.
/// </summary>
public sealed class ConfigurationProbeSchedule
{
    // Per company: the next probe, and the cooldown that earned it — one concurrent write point; the timer
    // callbacks for distinct companies may overlap (§8.5), and the growth reads the recorded cooldown rather than
    // recovering it by calendar arithmetic.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTimeOffset NextDue, TimeSpan Cooldown)>
        _companies = new(StringComparer.Ordinal);

    public ConfigurationProbeSchedule(TimeSpan initial, TimeSpan max)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(initial, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(max, initial);
        Initial = initial;
        Max = max;
    }

    public TimeSpan Initial { get; }

    public TimeSpan Max { get; }

    /// <summary>True when the company is due a probe pass. An unseen company is due one <see cref="Initial"/> after
    /// its outbound configuration pause, not immediately.</summary>
    public bool IsDue(string companyId, DateTimeOffset nowUtc, DateTimeOffset pausedSinceUtc) =>
        nowUtc >= _companies.GetOrAdd(companyId, _ => (pausedSinceUtc + Initial, Initial)).NextDue;

    /// <summary>The remaining time until a due probe — zero when due or when the company has no schedule yet.</summary>
    public TimeSpan Until(string companyId, DateTimeOffset nowUtc) =>
        _companies.TryGetValue(companyId, out var entry) && entry.NextDue > nowUtc
            ? entry.NextDue - nowUtc
            : TimeSpan.Zero;

    /// <summary>A still-failing pass: the recorded cooldown doubles toward <see cref="Max"/> and the next probe is
    /// that cooldown after now; an unseen company starts at <see cref="Initial"/>.</summary>
    public void Failed(string companyId, DateTimeOffset nowUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        _companies.AddOrUpdate(
            companyId,
            _ => (nowUtc + Initial, Initial),
            (_, entry) =>
            {
                var cooldown = entry.Cooldown * 2 > Max ? Max : entry.Cooldown * 2;
                return (nowUtc + cooldown, cooldown);
            });
    }

    /// <summary>The lift: the next window opens at the initial cooldown — the one place a reset is safe, because the
    /// next pause is a fresh one.</summary>
    public void Reset(string companyId) => _companies.TryRemove(companyId, out _);
}

/// <summary>
/// The orchestrator-owned key expiry warning (§5.5). Pure and byte-equal with the backend edge: inside the 14-day
/// horizon AND at most once per 1-day repeat period. The SDK has no key-expiry reporting path and asserts none
/// (docs/orchestrator-key-expiry-warning-plan.md §7) — the warning is delivered by the backend on the event
/// stream.
/// </summary>
public static class KeyExpiryPolicy
{
    /// <summary>Warn within this long before expiry (and after it).</summary>
    public static readonly TimeSpan Horizon = TimeSpan.FromDays(14);

    /// <summary>Repeat period while the warning persists.</summary>
    public static readonly TimeSpan RepeatEvery = TimeSpan.FromDays(1);

    /// <summary>The warning code the orchestrator emits WITH the bearer signal
    /// (ApiErrorCodes.KeyExpiring on the backend): the key still works, the warning is
    /// observational. Observing code must say it is OBSERVED (GP-23 / ERH-SDK-06) — a copy
    /// that asserts deterministic emission misleads the agent that did everything right.</summary>
    public const string KeyExpiringCode = "key_expiring";

    /// <summary>True when the warning must fire/re-fire for a key expiring at
    /// <paramref name="expiresAtUtc"/> (null = the credential does not expire: never), last sent at
    /// <paramref name="lastWarnedAtUtc"/> (null = never).</summary>
    public static bool ShouldWarn(
        DateTimeOffset? expiresAtUtc, DateTimeOffset? lastWarnedAtUtc, DateTimeOffset nowUtc)
    {
        if (expiresAtUtc is not { } expiry || nowUtc < expiry - Horizon)
        {
            return false;
        }

        return lastWarnedAtUtc is not { } last || nowUtc - last >= RepeatEvery;
    }
}

/// <summary>
/// The orchestrator lane contract: a key missing a lane's scopes is reported by one stable warning code per
/// lane.
/// </summary>
public static class KeyScopeRule
{
    public const string OutboundMissingCode = "key_scope_outbound_missing";
    public const string InboundMissingCode = "key_scope_inbound_missing";
    public const string TddMissingCode = "key_scope_tdd_missing";
    public const string EventsMissingCode = "key_scope_events_missing";

    /// <summary>The warning code for a key lacking the account scope.</summary>
    public const string AccountMissingCode = "account_scope_missing";

    /// <summary>The per-lane warnings for a key's scopes; none when the scopes are unknown (null).</summary>
    public static IReadOnlyList<string> LaneWarnings(IReadOnlyList<string>? scopes)
    {
        if (scopes is null)
        {
            return [];
        }

        var warnings = new List<string>(capacity: 4);
        if (!Has(scopes, "outbound:write") || !Has(scopes, "outbound:read")) warnings.Add(OutboundMissingCode);
        if (!Has(scopes, "inbound:pull") || !Has(scopes, "inbound:read")) warnings.Add(InboundMissingCode);
        if (!Has(scopes, "tdd:read")) warnings.Add(TddMissingCode);
        if (!Has(scopes, "events:stream")) warnings.Add(EventsMissingCode);

        return warnings;
    }

    private static bool Has(IReadOnlyList<string> scopes, string scope) =>
        scopes.Contains(scope, StringComparer.Ordinal);

    /// <summary>The seven-scope reference profile.</summary>
    public static readonly IReadOnlyList<string> ProfileScopes =
    [
        "account:read", "events:stream", "inbound:pull", "inbound:read", "outbound:read", "outbound:write", "tdd:read",
    ];
}

/// <summary>The orchestrator-owned lane–mode contract (§6.4.2). Both checks are byte-equal with the mirrored C#.</summary>
public static class LaneModeRule
{
    /// <summary>
    /// Classification of an HTTP 403 key_mode_mismatch (the Bearer key's mode differs from the company's):
    /// the third mode-pause origin, beside the breaker and explicit key replacement. The §5.6.1 comparison
    /// cannot see this case by construction — its caller uses the store's own key — so a 403 on a lane call
    /// carrying THAT key is the orchestrator's authoritative verdict that the credential and the company's
    /// mode disagree.
    /// </summary>
    public const string KeyModeMismatchCode = "key_mode_mismatch";

    /// <summary>The mode-pause marker (§8.1.1): an agent reads why its lane is paused.</summary>
    public const string ModeMismatchCode = "mode_mismatch";

    /// <summary>
    /// The credential this agent holds must be of its own company's mode (api_reference v10 §6.4): on a match
    /// nothing changes (null); on a mismatch the key is refused with key_mode_mismatch and NOTHING IS ASSIGNED —
    /// the refusal changes no mode or pause.
    /// </summary>
    public static string? RefuseKey(CompanyMode companyMode, CompanyMode keyMode) =>
        companyMode != keyMode ? KeyModeMismatchCode : null;

    /// <summary>
    /// v11 §6.4.3: an accepted line is exactly of its agent's mode. A difference means the company changed mode
    /// after acceptance — the cross-class automaton is not defined — so the outbound lane pauses by the
    /// mode-pause machinery and waits for the human's decision; nothing is dispatched and nothing is discarded
    /// on grounds of the difference.
    /// </summary>
    public static bool AcceptedModeMatches(CompanyMode companyMode, string? acceptedMode) =>
        acceptedMode is null || string.Equals(acceptedMode, WireNames.ToWire(companyMode), StringComparison.Ordinal);
}
