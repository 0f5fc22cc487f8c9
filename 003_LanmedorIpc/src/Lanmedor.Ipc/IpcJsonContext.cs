using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanmedor.Ipc;

/// <summary>
/// Source-generated JSON metadata for IPC DTOs.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = false,
    AllowTrailingCommas = false,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    AllowDuplicateProperties = false,
    RespectNullableAnnotations = true,
    Converters = [
        typeof(Lanmedor.Contracts.UtcTimestampJsonConverter),
        typeof(JsonStringEnumConverter<IpcNotificationKind>),
    ])]
[JsonSerializable(typeof(IpcFrameEnvelope))]
[JsonSerializable(typeof(IpcRequestFrame))]
[JsonSerializable(typeof(IpcResponseFrame))]
[JsonSerializable(typeof(IpcNotificationFrame))]
[JsonSerializable(typeof(IpcErrorPayload))]
[JsonSerializable(typeof(IpcNotification))]
[JsonSerializable(typeof(GetStateResult))]
[JsonSerializable(typeof(SubscribeResult))]
[JsonSerializable(typeof(ProposeChangeRequest))]
[JsonSerializable(typeof(ProposeChangeResult))]
[JsonSerializable(typeof(ConfirmChangeRequest))]
[JsonSerializable(typeof(ConfirmChangeResult))]
[JsonSerializable(typeof(CancelChangeRequest))]
[JsonSerializable(typeof(CancelChangeResult))]
[JsonSerializable(typeof(SetCompanyKeyRequest))]
[JsonSerializable(typeof(SetCompanyKeyResult))]
[JsonSerializable(typeof(TestCompanyKeyRequest))]
[JsonSerializable(typeof(TestCompanyKeyResult))]
[JsonSerializable(typeof(ResetBreakerRequest))]
[JsonSerializable(typeof(ResetBreakerResult))]
[JsonSerializable(typeof(PostponeUpdateResult))]
[JsonSerializable(typeof(GetChangeLogPageRequest))]
[JsonSerializable(typeof(GetChangeLogPageResult))]
[JsonSerializable(typeof(GetSettingsResult))]
[JsonSerializable(typeof(DiscoverBranchesRequest))]
[JsonSerializable(typeof(DiscoverBranchesResult))]
[JsonSerializable(typeof(RunConnectionCheckRequest))]
[JsonSerializable(typeof(RunConnectionCheckResult))]
[JsonSerializable(typeof(GetCallerCapabilitiesResult))]
[JsonSerializable(typeof(ProposeCompanyChangeRequest))]
[JsonSerializable(typeof(CompanyCapability))]
[JsonSerializable(typeof(GetAdminContactsResult))]
[JsonSerializable(typeof(GetAccessPolicyResult))]
[JsonSerializable(typeof(ListLocalAccountsResult))]
[JsonSerializable(typeof(ProposeAccessChangeRequest))]
[JsonSerializable(typeof(ProposeAdminBootstrapRequest))]
[JsonSerializable(typeof(ProposeAdminBootstrapResult))]
[JsonSerializable(typeof(CheckFolderRightsRequest))]
[JsonSerializable(typeof(CheckFolderRightsResult))]
[JsonSerializable(typeof(ProposeFolderRightsFixRequest))]
[JsonSerializable(typeof(ProposeLeaseTakeoverRequest))]
[JsonSerializable(typeof(ProposeMachineAutostartRequest))]
[JsonSerializable(typeof(GetAuthorizationAuditPageRequest))]
[JsonSerializable(typeof(GetAuthorizationAuditPageResult))]
public sealed partial class IpcJsonContext : JsonSerializerContext;
