using System.Collections.Frozen;

namespace Lanmedor.Ipc;

/// <summary>
/// The Windows identity of an Evidence IPC caller, extracted from its connection handle (ADR-0022 §6).
/// </summary>
public sealed record CallerPrincipal
{
    /// <summary>Initializes a caller principal.</summary>
    /// <param name="userSid">The caller's user SID, normalized to its S-N-R-I[-I]* string form.</param>
    /// <param name="accountName">A human-readable account name for audit (never authority).</param>
    /// <param name="enabledGroupSids">The SIDs of the token's ENABLED, non-deny-only groups.</param>
    /// <param name="sessionId">The caller's Windows session, when known.</param>
    public CallerPrincipal(string userSid, string accountName, IEnumerable<string> enabledGroupSids, int? sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userSid);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountName);
        ArgumentNullException.ThrowIfNull(enabledGroupSids);
        UserSid = userSid;
        AccountName = accountName;
        // Group SIDs compare ordinally (spec §6.3).
        EnabledGroupSids = enabledGroupSids.ToFrozenSet(StringComparer.Ordinal);
        SessionId = sessionId;
    }

    /// <summary>Gets the caller's user SID.</summary>
    public string UserSid { get; }

    /// <summary>Gets the caller's account name (audit only).</summary>
    public string AccountName { get; }

    /// <summary>Gets the caller's enabled, non-deny-only group SIDs.</summary>
    public IReadOnlySet<string> EnabledGroupSids { get; }

    /// <summary>Gets the caller's Windows session id, when known.</summary>
    public int? SessionId { get; }

    /// <summary>
    /// The enabled-membership test (spec §6.3): true only for a group in <see cref="EnabledGroupSids"/>, the
    /// token's enabled, non-deny-only groups.
    /// </summary>
    public bool HasEnabledGroup(string groupSid) => EnabledGroupSids.Contains(groupSid);

    /// <summary>Gets whether the caller is a filtered administrator.</summary>
    public bool FilteredAdministrator { get; init; }
}

/// <summary>
/// Enabled-group extraction from a token group list (the raw records behind
/// <c>GetTokenInformation(TokenGroups)</c>).
/// </summary>
public static class TokenGroups
{
    /// <summary><c>SE_GROUP_ENABLED</c> — the group is enabled for access checks (spec §6.3).</summary>
    public const uint SeGroupEnabled = 0x00000004;

    /// <summary><c>SE_GROUP_USE_FOR_DENY_ONLY</c> — the DENY-ONLY flag; an <c>AND</c> operand with this set never passes.</summary>
    public const uint SeGroupUseForDenyOnly = 0x00000010;

    /// <summary>
    /// The SIDs of the ENABLED, non-deny-only groups — exactly the set an <c>AND</c> conjunct may match (the
    /// deny-only flag is never to be honored, service-side or in the CLI's account classification alike).
    /// </summary>
    public static IReadOnlyList<string> Enabled(IEnumerable<(string Sid, uint Attributes)> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        List<string> sids = [];
        sids.AddRange(groups
            .Where(g => (g.Attributes & SeGroupEnabled) != 0 && (g.Attributes & SeGroupUseForDenyOnly) == 0)
            .Select(g => g.Sid));
        return sids.AsReadOnly();
    }

    /// <summary>True when the token lists <paramref name="groupSid"/> only in deny-only form and never enabled.</summary>
    public static bool HasDenyOnly(IEnumerable<(string Sid, uint Attributes)> groups, string groupSid)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var entries = groups.Where(g => string.Equals(g.Sid, groupSid, StringComparison.Ordinal)).ToList();
        return entries.Any(g => (g.Attributes & SeGroupUseForDenyOnly) != 0)
            && !entries.Any(g => (g.Attributes & SeGroupEnabled) != 0 && (g.Attributes & SeGroupUseForDenyOnly) == 0);
    }
}
