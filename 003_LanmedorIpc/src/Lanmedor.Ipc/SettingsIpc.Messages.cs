/*
 * Immutable records that carry settings IPC requests and results, serialized with
 * System.Text.Json. Each nullable member marked JsonIgnore with WhenWritingNull is left out of the
 * JSON when it is null, so a receiver sees the property as missing rather than as an explicit
 * null. Non-nullable members are always written.
 */
using Lanmedor.Core;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// ErpUsersGroupSid and GroupOps are dropped from the JSON when null. Fingerprints is always
/// written. SlovakNames is true unless a caller passes false.
/// </summary>
public sealed record ProposeFolderRightsFixRequest(
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? ErpUsersGroupSid,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<AccessGroupOp>? GroupOps,
    IReadOnlyList<FolderFingerprint> Fingerprints,
    bool SlovakNames = true);

public sealed record ProposeLeaseTakeoverRequest(bool OtherServerStopped)
{
}

public sealed record ProposeMachineAutostartRequest(bool Enabled)
{
}

/// <summary>
/// PageSize is always written. Before, Day, UserSid and Outcome are left out when null, and the
/// last three default to null, so a caller can set only the filters it needs.
/// </summary>
public sealed record GetAuthorizationAuditPageRequest(
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] System.DateTimeOffset? Before,
    int PageSize,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Day = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? UserSid = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Outcome = null);

/// <summary>
/// NextBefore is nullable and has the same type as the request's Before.
/// </summary>
public sealed record GetAuthorizationAuditPageResult(
    IReadOnlyList<AuthorizationAuditEntry> Entries,
    System.DateTimeOffset? NextBefore);

public sealed record RootOwnerInfo(string? Host, bool Active, bool TakeoverPossible);
