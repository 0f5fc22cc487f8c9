/*
 * Immutable records serialized with System.Text.Json carry access-change, admin-bootstrap and
 * folder-rights requests and their results. Optional members marked with JsonIgnore are left out
 * of the written JSON when null.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Lanmedor.Contracts.Settings;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// When GroupOps is null it is omitted from the written JSON instead of appearing as null.
/// </summary>
public sealed record ProposeAccessChangeRequest(
    RpAccessV1 Document,
    string BaseFingerprint,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<AccessGroupOp>? GroupOps = null,
    bool SlovakNames = true);

public sealed record ProposeAdminBootstrapRequest(
    AdminBootstrapMode Mode,
    bool SlovakNames = true);

/// <summary>
/// Its nullable members lack JsonIgnore, so a null Proposal or RefusalCode is written as an
/// explicit JSON null.
/// </summary>
public sealed record ProposeAdminBootstrapResult(
    ChangeProposal? Proposal,
    string? RefusalCode,
    IReadOnlyList<string> LineKinds);

/// <summary>
/// Left at its default, this request serializes as an empty JSON object.
/// </summary>
public sealed record CheckFolderRightsRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ErpUsersGroupSid = null);

public sealed record FolderRightsFolder(
    string Path,
    bool Readable,
    IReadOnlyList<string> BroadWriters,
    string Fingerprint);

public sealed record CheckFolderRightsResult(
    FolderLocation Location,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Root,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ComputerAccount,
    IReadOnlyList<FolderRightsFolder> Folders,
    IReadOnlyList<string> InstructionLines);

/// <summary>Folder → fingerprint pair.</summary>
public sealed record FolderFingerprint(string Path, string Fingerprint);
