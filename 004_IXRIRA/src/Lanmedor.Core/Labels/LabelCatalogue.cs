using System.Globalization;
using System.Resources;
using System.Collections.Frozen;

namespace Lanmedor.Core.Labels;

/// <summary>
/// Maps a stable <c>reason_code</c> to the words an operator reads, in the
/// supported cultures, without ever losing the code (PRODUCT §16.13, §14).
///
/// Three things this deliberately refuses to do:
/// <list type="bullet">
///   <item>
///     <b>Translate the code.</b> <c>account_scope_missing</c> is a name admins
///     and support staff use; it is on the <c>GET …/status</c> wire and in logs and
///     in tickets, and it stays English in a Slovak window (PRODUCT §16.13).
///   </item>
///   <item>
///     <b>Refuse an unknown code.</b> A code these resources have not caught up
///     with is still shown, through the generic entry (ASPDU_COMPAT §16).
///   </item>
///   <item>
///     <b>Know which language is wanted.</b> The caller says which culture it
///     wants, or takes both through <see cref="Resolve"/>.
///   </item>
/// </list>
///
/// UI, not a wire contract: the caller surfaces the code beside the label
/// (the UI shows it, <c>rp status</c> prints it).
/// </summary>
public static class LabelCatalogue
{
    // The catch-all: a code not in <see cref="Codes"/>, or one whose label is
    // missing, is shown through it with the code filled in; without the resources
    // at all the bare code remains. Not a member of <see cref="Codes"/>.
    private const string GenericKey = "_unknown_code";

    /// <summary>Whether this build carries a label for <paramref name="code"/>.</summary>
    public static bool IsKnown(string code) => Known.Contains(code);

    /// <summary>
    /// The label for <paramref name="code"/> in <paramref name="culture"/>, falling
    /// back to the neutral/English file for a culture this build carries no
    /// satellite for, and into the generic entry for an unknown code.
    /// </summary>
    public static string Get(string code, CultureInfo culture)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        ArgumentNullException.ThrowIfNull(culture);

        // A known code whose key is absent from the resources keeps its code and
        // falls through to the generic label rather than shipping a gap.
        if (Known.Contains(code))
        {
            var labelled = Resources.GetString(code, culture);
            if (labelled is not null) return labelled;
        }

        var generic = Resources.GetString(GenericKey, culture) ?? "{0}";
        return string.Format(culture, generic, code);
    }

    /// <summary>
    /// Both cultures at once — what a row or a log line wants to carry without
    /// knowing whose screen it will end up on (PRODUCT §16.13).
    /// </summary>
    public static ReasonLabel Resolve(string code)
        => new(code, Get(code, Slovak), Get(code, English), IsKnown(code));

    public static readonly CultureInfo Slovak = CultureInfo.GetCultureInfo("sk");

    public static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

    private static readonly ResourceManager Resources =
        new("Rp.Core.Resources.Labels", typeof(LabelCatalogue).Assembly);

    /// <summary>Every code this build carries a label for.</summary>
    public static IReadOnlyList<string> Codes { get; } =
    [
        "sbdh_envelope_uploaded", "unsupported_root_element", "tenant_identity_unconfigured",
        "tenant_participant_unconfigured", "manifest_invalid", "manifest_schema_unsupported",
        "binding_mismatch", "xml_missing", "xml_empty", "xml_too_large", "encoding_not_utf8",
        "xml_not_well_formed", "xml_sha256_mismatch", "invoice_number_invalid", "deadline_at_risk_c2",
        "disk_space_low", "disk_space_critical", "invalid_body", "request_body_too_large",
        "sync_validation_failed", "missing_integration_credential", "invalid_integration_credential",
        "insufficient_scope", "account_inactive", "forbidden", "volumetric_limited", "gateway_busy",
        "rate_limited", "backpressure", "idempotency_lookup_failed", "rate_limit_failed", "audit_failed",
        "snapshot_floor_unavailable", "stream_unavailable", "pull_failed", "ack_failed",
        "upstream_unreachable", "seller_identity_mismatch", "sender_unverified", "send_rejected",
        "send_exhausted", "send_abandoned", "mls_rejected", "mls_timeout", "transient",
        "awaiting_recipient", "unknown", "network_error", "retry_cap_reached",
        "idempotency_echo_mismatch", "queue_schema_newer", "mode_mismatch", "key_mode_mismatch",
        "key_expiring", "routing_null_participant", "routing_no_target", "routing_multiple_targets",
        "routing_inactive_target", "routing_foreign_company", "root_unreachable", "root_not_writable",
        "acl_insufficient", "free_space_critical", "server_unreachable", "key_invalid",
        "lane_unavailable", "clock_skew", "tmp_file_stale", "outbound_legacy_year_folder",
        "manifest_after_claim", "issue_date_implausible", "unsupported_file", "reparse_point_refused",
        "claim_folder_unrecognised", "archive_plan_refused", "disk_full", "access_denied", "file_locked",
        "path_unavailable", "cross_device", "io_error", "unexpected_response", "inbound_hash_missing",
        "inbound_withheld", "inbound_metadata_incomplete", "inbound_not_acknowledged",
        "routing_target_unconfigured", "settings_invalid", "worker_restarted", "watchdog_exhausted",
        "update_refused", "update_pinned_publisher_missing", "update_manifest_signature_invalid",
        "update_nothing_staged", "update_postpone_limit", "company_unknown", "key_mode_unknown",
        "ipc_pipe_squatted", "key_origin_mismatch", "caller_identity_unavailable", "ipc_internal_error",
        "change_cancelled", "key_empty", "ipc_malformed_request", "ipc_version_mismatch",
        "ipc_unknown_message", "data_root_untrusted_content", "build_url_not_https", "build_pin_invalid",
        "data_root_reparse_point", "entropy_invalid", "service_start_failed", "worker_step_failing",
        "account_notice", "key_scope_outbound_missing", "key_scope_inbound_missing",
        "account_scope_missing", "key_scope_tdd_missing", "key_scope_events_missing",
        "duplicate_document", "configuration_error", "delegation_not_supported", "upstream_timeout",
        "identity_unavailable", "hold_failed", "release_failed", "not_held", "invalid_hold_reason",
        "invalid_ack_token", "invalid_document_id", "invalid_type", "invalid_channel", "invalid_version",
        "release_withdrawn", "no_release", "not_found", "invalid_cursor", "ack_not_matched",
        "ipc_access_denied", "ipc_busy", "access_policy_invalid", "root_owned_elsewhere",
        "unc_confinement_violation", "outbound_write_too_broad", "root_mapped_drive",
        "outbound_owner_mismatch", "access_change_conflict", "access_change_invalid",
        "account_unresolvable", "access_last_admin", "group_not_rp_managed", "local_group_failed",
        "bootstrap_not_elevated", "bootstrap_admin_group_foreign", "lease_owner_alive",
        "lease_not_foreign", "folder_fix_remote", "folder_fix_readback_mismatch", "folder_fix_protected",
        "pending_root_none", "autostart_write_failed", "lease_write_failed",
    ];

    private static readonly FrozenSet<string> Known = Codes.ToFrozenSet(StringComparer.Ordinal);
}
