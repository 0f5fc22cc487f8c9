/*
 * Defines the error shape and the fixed set of code strings that settings validation reports. Each
 * code is a lowercase snake_case constant. SettingsText.Label turns a code into the resource key
 * "Error_" + code, and SettingsStore raises SchemaInvalid with the failing schema location as the
 * field.
 */
namespace Lanmedor.Settings;

/// <summary>A validation failure: a bounded code and the field it concerns.</summary>
public sealed record SettingsError(string Code, string Field);

/// <summary>Bounded codes the validator can return.</summary>
public static class SettingsErrorCodes
{
    /// <summary>
    /// The one code SettingsStore builds directly, for bytes that fail the JSON schema.
    /// </summary>
    public const string SchemaInvalid = "settings_schema_invalid";
    public const string SchemaVersion = "settings_schema_version";
    public const string SettingsVersionInvalid = "settings_version_invalid";

    public const string RootInvalid = "root_invalid";

    public const string PendingRootInvalid = "pending_root_invalid";

    public const string PendingRootSameAsRoot = "pending_root_same_as_root";

    public const string RootPathFormRefused = "root_path_form_refused";

    public const string ServerUrlInvalid = "server_url_invalid";

    public const string ServerUrlNotHttps = "server_url_not_https";

    public const string CompanyIdInvalid = "company_id_invalid";

    public const string CompanyDuplicate = "company_duplicate";

    public const string CompanyNoBranches = "company_no_branches";

    public const string BranchDicInvalid = "branch_dic_invalid";

    public const string BranchDuplicate = "branch_duplicate";

    public const string RoutingParticipantInvalid = "routing_participant_invalid";

    public const string RoutingParticipantDuplicate = "routing_participant_duplicate";

    public const string RoutingModuleNotInbound = "routing_module_not_inbound";

    public const string RoutingTargetUnknown = "routing_target_unknown";

    public const string ScanIntervalOutOfRange = "scan_interval_out_of_range";

    public const string RetryCapOutOfRange = "retry_cap_out_of_range";

    public const string SseCapOutOfRange = "sse_cap_out_of_range";

    public const string DiskThresholdsInvalid = "disk_thresholds_invalid";

    public const string UpdateWindowInvalid = "update_window_invalid";

    public const string RootMappedDrive = "root_mapped_drive";

    /// <summary>
    /// Lists all 24 constants above in declaration order. A new code added without an entry here is
    /// missing from All.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        SchemaInvalid,
        SchemaVersion,
        SettingsVersionInvalid,
        RootInvalid,
        PendingRootInvalid,
        PendingRootSameAsRoot,
        RootPathFormRefused,
        ServerUrlInvalid,
        ServerUrlNotHttps,
        CompanyIdInvalid,
        CompanyDuplicate,
        CompanyNoBranches,
        BranchDicInvalid,
        BranchDuplicate,
        RoutingParticipantInvalid,
        RoutingParticipantDuplicate,
        RoutingModuleNotInbound,
        RoutingTargetUnknown,
        ScanIntervalOutOfRange,
        RetryCapOutOfRange,
        SseCapOutOfRange,
        DiskThresholdsInvalid,
        UpdateWindowInvalid,
        RootMappedDrive,
    ];
}
