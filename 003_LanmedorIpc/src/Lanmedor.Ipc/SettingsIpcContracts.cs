using Lanmedor.Contracts.Settings;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// A settings propose request over the pipe (ADR-003).
/// </summary>
/// <param name="Proposed">The wanted settings (with a subset of the keys).</param>
/// <param name="KeyChanges">Company keys to replace or remove (FR-003).</param>
public sealed record ProposeChangeRequest(RpSettingsV1 Proposed, IReadOnlyList<KeyChangeWire> KeyChanges);

/// <summary>
/// One key-change instruction on the wire (FR-003): the company whose key changes, plus the new
/// value when one is to be set.
/// </summary>
/// <param name="CompanyId">The company whose key entry changes.</param>
/// <param name="NewKey">The new key value; null carries no value.</param>
public sealed record KeyChangeWire(string CompanyId, string? NewKey);

/// <param name="Proposal">The secret-free proposal (null on refusal).</param>
/// <param name="RefusalCode">The named <c>setting_*</c>/<c>settings_*</c> outcome (null on success).</param>
/// <param name="Errors">Actionable validation errors.</param>
public sealed record ProposeChangeResult(ChangeProposal? Proposal, string? RefusalCode, IReadOnlyList<string>? Errors);

/// <summary>A company-management change request (its own propose/confirm flow — ADR-025).</summary>
/// <param name="CompanyId">The company the change targets.</param>
/// <param name="SettingsVersion">The settings revision the change was composed against.</param>
/// <param name="Company">The COMPLETE wanted company row.</param>
/// <param name="Routing">Optional routing rule for the company, else null.</param>
/// <param name="KeyChanges">The key changes for this company, proposed in the same request.</param>
public sealed record ProposeCompanyChangeRequest(
    string CompanyId,
    long SettingsVersion,
    CompanySettingsV1 Company,
    RoutingRuleV1? Routing,
    IReadOnlyList<KeyChangeWire> KeyChanges);

/// <summary>The test-connection outcome (never a key, never a token value).</summary>
/// <param name="Outcome">The NAMED outcome: ok / rejected / timeout / unavailable.</param>
/// <param name="Location">The site that detected the outcome.</param>
/// <param name="CompanyName">The remote account's name when reported.</param>
/// <param name="ValidUntil">The token's expiry, once known after a fetch.</param>
/// <param name="RefusalCode">The named code on refusal.</param>
/// <param name="Message">A secret-free human message.</param>
public sealed record TestCompanyKeyResult(
    string Outcome,
    string? Location,
    string? CompanyName,
    DateTimeOffset? ValidUntil,
    string? RefusalCode,
    string? Message);

/// <summary>Circuit-breaker reset outcome.</summary>
/// <param name="Reset">Whether the breaker was open and is now reset.</param>
/// <param name="RefusalCode">The refusal code when nothing was reset.</param>
public sealed record ResetBreakerResult(bool Reset, string? RefusalCode);

/// <summary>The temporary-postpone outcome [NFR-065].</summary>
/// <param name="Found">Whether an offer is waiting for an answer.</param>
/// <param name="Accepted">Whether the postpone was accepted.</param>
/// <param name="SnoozedUntilUtc">The suppression boundary, once established.</param>
/// <param name="RefusalCode">The named refusal when the postpone could not be persisted.</param>
public sealed record PostponeUpdateResult(bool Found, bool Accepted, DateTimeOffset? SnoozedUntilUtc, string? RefusalCode);

/// <summary>One change-log page request (FR-009).</summary>
/// <param name="Before">UTC cursor (exclusive): entries strictly older than this; null = from newest.</param>
/// <param name="PageSize">Entries wanted; 0 = default 50; clamps to 200.</param>
public sealed record GetChangeLogPageRequest(DateTimeOffset? Before, int PageSize);

/// <summary>One change-log page: newest-first.</summary>
/// <param name="Entries">The page (newest first).</param>
/// <param name="NextBefore">
/// The cursor for the next (older) page; null when the log is exhausted. It pre-checks whether
/// another distinct timestamp actually exists, so a client never gets a trailing empty page.
/// </param>
public sealed record GetChangeLogPageResult(IReadOnlyList<ChangeLogEntryV1> Entries, DateTimeOffset? NextBefore);

/// <summary>The secret-free settings (<c>GetSettings</c>).</summary>
/// <param name="Settings">Effective <c>RpSettings.v1</c> settings.</param>
public sealed record GetSettingsResult(RpSettingsV1 Settings);

/// <summary>
/// Setting one company's API key (FR-005): its own propose/confirm flow like <c>ProposeChange</c>.
/// </summary>
/// <param name="CompanyId">The company whose key is set or replaced.</param>
/// <param name="NewKey">The new API key; a blank value is refused.</param>
public sealed record SetCompanyKeyRequest(string CompanyId, string NewKey);

/// <summary>The secret-free outcome of <c>SetCompanyKey</c> (same shape as a settings propose).</summary>
/// <param name="Proposal">The secret-free proposal (null on refusal).</param>
/// <param name="RefusalCode">The named outcome (null on success).</param>
public sealed record SetCompanyKeyResult(ChangeProposal? Proposal, string? RefusalCode);
