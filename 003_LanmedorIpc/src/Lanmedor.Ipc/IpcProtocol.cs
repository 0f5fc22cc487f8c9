/*
 * Defines the shared vocabulary of the pipe protocol as constants and enums: the access rules a
 * message can require, error and refusal code strings, frame kinds, message names, notification
 * kinds, caller capabilities and fixed protocol limits. Nothing here holds state or needs a call
 * order. Changing any string or number here changes what a peer built from these definitions sends
 * or expects.
 */
namespace Lanmedor.Ipc;

/// <summary>The access rule a pipe message requires.</summary>
public enum IpcAccessRule
{
    /// <summary>
    /// Every member has an explicit value, so reordering or inserting members keeps existing
    /// numbers fixed; a new member needs an unused number.
    /// </summary>
    AnyInteractive = 0,
    AnyInteractiveRateLimited = 1,
    Admin = 2,
    AdminRateLimited = 3,
    RpAdmin = 4,
    RpAdminRateLimited = 5,
    Proposer = 6,
    CompanyManager = 7,
    CompanyManagerRateLimited = 8,
    ElevatedAdministrator = 9,
    ProposalScope = 10,
}

/// <summary>Named error codes answered over the pipe.</summary>
public static class IpcErrorCodes
{
    /// <summary>
    /// Most codes carry an "ipc_" prefix, but ChangeCancelled, KeyEmpty and
    /// CallerIdentityUnavailable do not, so matching on that prefix would miss them.
    /// </summary>
    public const string MalformedRequest = "ipc_malformed_request";
    public const string VersionMismatch = "ipc_version_mismatch";
    public const string UnknownMessage = "ipc_unknown_message";
    public const string ChangeCancelled = "change_cancelled";
    public const string KeyEmpty = "key_empty";
    public const string PipeSquatted = "ipc_pipe_squatted";
    public const string ServerUntrusted = "ipc_server_untrusted";
    public const string Timeout = "ipc_timeout";
    public const string InternalError = "ipc_internal_error";
    public const string CallerIdentityUnavailable = "caller_identity_unavailable";
    public const string AccessDenied = "ipc_access_denied";
    public const string Busy = "ipc_busy";
}

/// <summary>The kinds of pipe frames.</summary>
public static class IpcFrameKind
{
    /// <summary>
    /// Frame kinds are plain lowercase tokens distinct from the message names below.
    /// </summary>
    public const string Request = "request";
    public const string Response = "response";
    public const string Notification = "notification";
}

/// <summary>The pipe message names.</summary>
public static class IpcMessages
{
    /// <summary>
    /// Each message string is spelled exactly like its constant name.
    /// </summary>
    public const string GetState = "GetState";
    public const string Subscribe = "Subscribe";
    public const string ProposeChange = "ProposeChange";
    public const string ConfirmChange = "ConfirmChange";
    public const string CancelChange = "CancelChange";
    public const string SetCompanyKey = "SetCompanyKey";
    public const string TestCompanyKey = "TestCompanyKey";
    public const string ResetBreaker = "ResetBreaker";
    public const string PostponeUpdate = "PostponeUpdate";
    public const string GetChangeLogPage = "GetChangeLogPage";
    public const string GetSettings = "GetSettings";
    public const string DiscoverBranches = "DiscoverBranches";
    public const string RunConnectionCheck = "RunConnectionCheck";
    public const string GetCallerCapabilities = "GetCallerCapabilities";
    public const string ProposeCompanyChange = "ProposeCompanyChange";
    public const string GetAdminContacts = "GetAdminContacts";
    public const string GetAccessPolicy = "GetAccessPolicy";
    public const string ListLocalAccounts = "ListLocalAccounts";
    public const string ProposeAccessChange = "ProposeAccessChange";
    public const string ProposeAdminBootstrap = "ProposeAdminBootstrap";
    public const string CheckFolderRights = "CheckFolderRights";
    public const string ProposeFolderRightsFix = "ProposeFolderRightsFix";
    public const string ProposeLeaseTakeover = "ProposeLeaseTakeover";
    public const string ProposeMachineAutostart = "ProposeMachineAutostart";
    public const string ProposeApplyPendingRoot = "ProposeApplyPendingRoot";
    public const string GetAuthorizationAuditPage = "GetAuthorizationAuditPage";
}

/// <summary>The kinds of pipe notifications.</summary>
public enum IpcNotificationKind
{
    /// <summary>
    /// Explicit values keep each notification kind's number fixed if members are added.
    /// </summary>
    Alert = 0,
    Health = 1,
}

/// <summary>Pipe protocol constants.</summary>
public static class IpcProtocol
{
    /// <summary>
    /// The name ends in its own version suffix, which is kept separately from the CurrentVersion
    /// number.
    /// </summary>
    public const string PipeName = "WELVIVEL.ResidentAgent.v1";
    public const int CurrentVersion = 1;
    /// <summary>
    /// 1048576 is 1024 × 1024 bytes, one mebibyte.
    /// </summary>
    public const int MaxFrameBytes = 1048576;
    public const int MaxServerInstances = 128;
    /// <summary>
    /// The per-caller limit of 4 is below both the pending-connection limit of 8 and the instance
    /// limit of 128.
    /// </summary>
    public const int MaxConnectionsPerCaller = 4;
    public const int MaxPendingConnections = 8;
}

/// <summary>Named refusal codes.</summary>
public static class IpcRefusalCodes
{
    /// <summary>
    /// Refusal codes are kept apart from IpcErrorCodes, and this one has no "ipc_" prefix.
    /// </summary>
    public const string DicInvalid = "branch_dic_invalid";
}

/// <summary>A caller capability.</summary>
public enum RpCapability
{
    /// <summary>
    /// Capabilities pair a view and a manage level for installation and for company, each with an
    /// explicit number.
    /// </summary>
    ViewInstallation = 0,
    ManageInstallation = 1,
    ViewCompany = 2,
    ManageCompany = 3,
}
