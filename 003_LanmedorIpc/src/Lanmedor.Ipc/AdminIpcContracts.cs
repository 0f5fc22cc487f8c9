using Lanmedor.Contracts.Access;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// Pipe DTOs for the access-administration messages. Results carry only name/SID metadata —
/// never an API key or RP token (FR-028).
/// </summary>
/// <param name="Key">The locale-neutral RP Administrator binding.</param>
/// <param name="DisplayName">Current Windows display name, when known.</param>
/// <param name="Sid">Current SID.</param>
/// <param name="Members">Exact direct SID members.</param>
/// <param name="MemberResolution">Group resolution state.</param>
/// <param name="IsApproved">The SID is in the approved RP Administrator group.</param>
/// <param name="IsCurrentUser">The SID is the current caller.</param>
/// <param name="Status">The access-unit status token.</param>
/// <param name="ReasonCodes">The named reasons, in fixed order.</param>
public sealed record AccessSubjectInfo(
    AccessSubjectKey Key,
    string? DisplayName,
    string Sid,
    IReadOnlyList<string> Members,
    string MemberResolution,
    bool IsApproved,
    bool IsCurrentUser,
    string Status,
    IReadOnlyList<string> ReasonCodes);

/// <summary>
/// A proposal's secret-free access performer section.
/// </summary>
/// <param name="DisplayName">Performer's contact display name, when known.</param>
/// <param name="Email">Performer's contact email, when configured.</param>
/// <param name="Sid">Performer's Windows SID.</param>
/// <param name="Status">Contact status: configured / incomplete / unavailable (access_*).</param>
public sealed record PerformerContactInfo(string? DisplayName, string? Email, string Sid, string Status);

/// <param name="Performer">The performer's contact.</param>
/// <param name="Messages">The performer's administrator message texts.</param>
/// <param name="PolicyKind">Always <c>rp_access_policy</c>.</param>
/// <param name="Version">The policy's integer version.</param>
/// <param name="Digest">SHA-256 of the policy's exact canonical bytes.</param>
public sealed record GetAdminContactsResult(PerformerContactInfo Performer, IReadOnlyDictionary<string, string> Messages, string PolicyKind, int Version, string Digest);

/// <param name="AdministratorGroupSid">The configured full RP Administrator binding.</param>
/// <param name="CompanyManagerGroupSid">The configured global RP Company-manager binding.</param>
/// <param name="Subjects">All configured and observed fixed-purpose subjects.</param>
public sealed record GetAccessPolicyResult(string AdministratorGroupSid, string CompanyManagerGroupSid, IReadOnlyList<AccessSubjectInfo> Subjects);

/// <param name="Accounts">Local accounts and their SIDs.</param>
/// <param name="MemberResolution">Account candidate enumeration state.</param>
/// <param name="DomainMembershipVisibility">Always <c>unavailable</c>.</param>
public sealed record ListLocalAccountsResult(IReadOnlyList<AccessSubjectInfo> Accounts, string MemberResolution, string DomainMembershipVisibility);

/// <param name="AdministratorGroupSid">The complete proposed RP Administrator SID, or null.</param>
/// <param name="CompanyManagerGroupSid">The proposed direct RP Company-manager account SID, or null.</param>
/// <param name="CompanyId">Required non-null company for a manager subject.</param>
/// <param name="AccountName">The selected local account's display name.</param>
/// <param name="DesiredBeforeDigest">The expected prior policy digest.</param>
/// <param name="DesiredAfterDigest">The expected replacement policy digest.</param>
/// <param name="Affected">Identity/membership impact text lines.</param>
public sealed record ProposeAccessChangeRequest(
    string? AdministratorGroupSid,
    string? CompanyManagerGroupSid,
    string? CompanyId,
    string? AccountName,
    string? DesiredBeforeDigest,
    string? DesiredAfterDigest,
    IReadOnlyList<string> Affected)
{
    /// <param name="AdministratorGroupSid">The fixed RP Administrator group SID to propose, or null.</param>
    /// <param name="CompanyManagerGroupSid">The approved manager SID, or null for current-user proposal.</param>
    /// <param name="CompanyId">The exact Company scope, or null for current-user proposal.</param>
    public ProposeAccessChangeRequest(string? AdministratorGroupSid, string? CompanyManagerGroupSid, string? CompanyId)
        : this(AdministratorGroupSid, CompanyManagerGroupSid, CompanyId, null, null, null, [])
    {
    }
}

/// <param name="DefaultRows">Known-complete initial default rows (null = not offered).</param>
/// <param name="AlreadyConfigured">Whether an equal policy already exists.</param>
/// <param name="SettingsVersion">The current RP settings plane callers must prove.</param>
public sealed record ProposeAdminBootstrapRequest(IReadOnlyList<AdministratorMessageRow>? DefaultRows, bool AlreadyConfigured, long SettingsVersion);

/// <param name="Reason">Refusal code; null for success or while a proposal awaits confirmation.</param>
/// <param name="ReasonCodes">Bootstrap setup reason classification in priority order.</param>
/// <param name="AdministratorDigest">The installed RP Administrator digest (null while none installed).</param>
public sealed record ProposeAdminBootstrapResult(string? Reason, IReadOnlyList<string> ReasonCodes, string? AdministratorDigest);

/// <param name="Path">Redacted-display absolute path.</param>
/// <param name="Component">One of the named trusted RP components.</param>
public sealed record CheckFolderRightsRequest(string Path, string Component);

/// <param name="Path">Redacted-display absolute path.</param>
/// <param name="Component">The named trusted RP component.</param>
/// <param name="Status">The folder-rights status token.</param>
/// <param name="Token">The lease token (zero when never leased).</param>
/// <param name="Installed">Whether the folder is installed.</param>
/// <param name="Manipulable">Whether the folder can currently be changed.</param>
/// <param name="Missing">The sorted missing/stale files.</param>
/// <param name="TopLevelEntries">The folder's top-level entries.</param>
public sealed record CheckFolderRightsResult(string Path, string Component, string Status, long Token, bool Installed, bool Manipulable, IReadOnlyList<string> Missing, IReadOnlyList<string> TopLevelEntries);

/// <summary>Folder-rights fix proposal.</summary>
/// <param name="Path">The absolute folder whose rights to fix.</param>
/// <param name="Component">The named trusted RP component.</param>
/// <param name="WantedRights">Exactly "read_and_execute".</param>
/// <param name="UnitReleaseVersion">The unit's release version.</param>
/// <param name="UnitReleaseDirectory">Optional selected release-root component.</param>
/// <param name="DesiredDigest">The expected DACL/authorization digest.</param>
public sealed record ProposeFolderRightsFixRequest(string Path, string Component, string WantedRights, string UnitReleaseVersion, string? UnitReleaseDirectory, string? DesiredDigest);

/// <param name="RepairKind">The kind of repair to take over.</param>
/// <param name="Path">The absolute folder that is the proposal subject.</param>
/// <param name="Token">The exact lease generation.</param>
public sealed record ProposeLeaseTakeoverRequest(string RepairKind, string Path, long Token);

/// <param name="Enabled">Whether the machine entry should be installed or removed.</param>
public sealed record ProposeMachineAutostartRequest(bool Enabled);
