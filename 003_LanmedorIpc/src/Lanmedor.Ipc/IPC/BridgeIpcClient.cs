using Lanmedor.Contracts;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// Identity shown to the user for a tested company key: tenant name, DIC, participant ids
/// and the optional expiry.
/// </summary>
public sealed record KeyIdentityInfo(
    string? TenantName,
    string? Dic,
    IReadOnlyList<string> ParticipantIds,
    DateTimeOffset? ExpiresAtUtc);

/// <summary>
/// Read-only result of a Test Company Key. Carries the optional mode, identity and lane
/// warnings, or a refusal code when the key was not accepted.
/// </summary>
public sealed record TestCompanyKeyResult(
    bool Ok,
    string? RefusalCode,
    CompanyMode? Mode = null,
    KeyIdentityInfo? Identity = null,
    IReadOnlyList<string>? LaneWarnings = null);

/// <summary>Request to reset the CRS-refusal breaker.</summary>
public sealed record ResetBreakerRequest(string? CompanyId);

/// <summary>Result of a breaker reset: the proposed change and an optional refusal code.</summary>
public sealed record ResetBreakerResult(ChangeProposal? Proposal, string? RefusalCode);

/// <summary>
/// Postpone result. On success <see cref="PostponedUntilUtc"/> holds the snooze time; on a
/// refusal <see cref="RefusalCode"/> carries the reason.
/// </summary>
public sealed record PostponeUpdateResult(bool Postponed, DateTimeOffset? PostponedUntilUtc, string? RefusalCode);
