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
