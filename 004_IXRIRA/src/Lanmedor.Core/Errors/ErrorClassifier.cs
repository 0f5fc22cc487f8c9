using System.Collections.Frozen;

namespace Lanmedor.Core.Errors;

/// <summary>
/// Maps a JSON answer from the gateway to a handling class (WD1 §6, ENGINEERING §8.3).
///
/// <para>The code always wins, and the status disposes only when the code is not
/// one of those enumerated here. Grading a known code by status would re-admit
/// 401/403/409 to retry (INVARIANTS I-17).</para>
/// </summary>
public static class ErrorClassifier
{
    /// <summary>The code a failure carries when no answer was received at all.</summary>
    public const string NetworkErrorCode = "network_error";

    /// <summary>
    /// The enumerated codes and the class each one disposes to, regardless of
    /// the status it arrived with.
    /// </summary>
    private static readonly FrozenDictionary<string, ErrorClass> KnownCodes =
        new Dictionary<string, ErrorClass>(StringComparer.Ordinal)
        {
            // Accepted: the document is already there (WD1 §6)
            ["duplicate_document"] = ErrorClass.Accepted,
            // Retry later: transient, retry the same document
            ["volumetric_limited"]              = ErrorClass.Transient,
            ["gateway_busy"]                    = ErrorClass.Transient,
            ["rate_limited"]                    = ErrorClass.Transient,
            ["backpressure"]                    = ErrorClass.Transient,
            ["idempotency_lookup_failed"]       = ErrorClass.Transient,
            ["rate_limit_failed"]               = ErrorClass.Transient,
            ["audit_failed"]                    = ErrorClass.Transient,
            ["snapshot_floor_unavailable"]      = ErrorClass.Transient,
            ["stream_unavailable"]              = ErrorClass.Transient,
            ["pull_failed"]                     = ErrorClass.Transient,
            ["ack_failed"]                      = ErrorClass.Transient,
            ["upstream_unreachable"]            = ErrorClass.Transient,
            // Terminal: a human or a different artefact resolves
            ["invalid_body"]                    = ErrorClass.Permanent,
            ["request_body_too_large"]          = ErrorClass.Permanent,
            ["sync_validation_failed"]          = ErrorClass.Permanent,
            ["sbdh_envelope_uploaded"]          = ErrorClass.Permanent,
            ["unsupported_root_element"]        = ErrorClass.Permanent,
            // Configuration (WD1 §6)
            ["missing_integration_credential"]  = ErrorClass.Configuration,
            ["invalid_integration_credential"]  = ErrorClass.Configuration,
            ["insufficient_scope"]              = ErrorClass.Configuration,
            ["account_inactive"]                = ErrorClass.Configuration,
            ["forbidden"]                       = ErrorClass.Configuration,
            // Stream position and lease
            ["invalid_cursor"]                  = ErrorClass.CursorInvalid,
            ["ack_not_matched"]                 = ErrorClass.LeaseLost,
            ["upstream_timeout"]                = ErrorClass.Transient,
            // Communication — ARCHITECTURE §14 / ASPDU_COMPAT §16
            ["delegation_not_supported"]        = ErrorClass.Configuration,
            ["identity_unavailable"]            = ErrorClass.Transient,
            ["hold_failed"]                     = ErrorClass.Transient,
            ["release_failed"]                  = ErrorClass.Transient,
            // Permanent (ARCHITECTURE §14)
            ["not_held"]                        = ErrorClass.Permanent,
            // Permanent — the integrating software's own mistake in the body,
            // which a second correctly-scoped key cannot fix (§16.29)
            ["invalid_hold_reason"]             = ErrorClass.Permanent,
            // Permanent — malformed request fields (§16.37)
            ["invalid_ack_token"]               = ErrorClass.Permanent,
            ["invalid_document_id"]             = ErrorClass.Permanent,
            ["invalid_type"]                    = ErrorClass.Permanent,
            ["invalid_channel"]                 = ErrorClass.Permanent,
            ["invalid_version"]                 = ErrorClass.Permanent,
            // Permanent — the ones that say what happened to the *document*
            ["release_withdrawn"]               = ErrorClass.Permanent,
            ["no_release"]                      = ErrorClass.Permanent,
            ["not_found"]                       = ErrorClass.Permanent,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The four codes that carry an identity conclusion (WD2 P5 item 9; WD3 §4.5).
    /// Other codes in the same class are the partner breaking something on its
    /// side and do not trip the breaker (ENGINEERING §16.3).
    /// </summary>
    private static readonly FrozenSet<string> IdentityBreakerCodes =
        new[]
        {
            "seller_identity_mismatch", "tenant_identity_unconfigured",
            "tenant_participant_unconfigured", "sender_unverified",
        }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="errorCode"/> is the parsed <c>error_code</c> field of a
    /// gateway error body, or null when the answer carried none - an empty body,
    /// a proxy's HTML page. A null or empty code defers to the status.
    ///
    /// A known code disposes by its own class. Otherwise the status grades the
    /// answer - success on 2xx, 401/403 and 1xx/3xx configuration, 429 and 5xx
    /// transient, other 4xx permanent - and an unrecognised code is reported as
    /// not known.
    /// </summary>
    public static Classification ClassifyResponse(int httpStatus, string? errorCode)
    {
        // Statuses outside 100..599 throw here, so the switch below only ever sees 1xx to 5xx and
        // its last arm covers the rest of 4xx.
        ArgumentOutOfRangeException.ThrowIfLessThan(httpStatus, 100);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(httpStatus, 599);

        // A known code disposes by its own class, whatever status came with it; for example,
        // duplicate_document on a 409 is Accepted, not Permanent. The lookup is ordinal, so a code
        // differing only in case is not known and falls to the status. The empty check comes first
        // because dictionary lookups throw on a null key.
        if (!string.IsNullOrEmpty(errorCode) && KnownCodes.TryGetValue(errorCode, out var errorClass))
            return new Classification(errorClass, errorCode, true);

        // The range arms cannot overlap 401, 403 or 429, so those three arms are still reached
        // despite coming later. For example, 404 with no known code is Permanent, 503 is
        // Transient, and 302 is Configuration.
        var statusClass = httpStatus switch
        {
            >= 200 and < 300 => ErrorClass.Accepted,
            < 200 or (>= 300 and < 400) => ErrorClass.Configuration,
            >= 500 and < 600 => ErrorClass.Transient,
            401 or 403       => ErrorClass.Configuration,
            429              => ErrorClass.Transient,
            _                => ErrorClass.Permanent,
        };
        // An unrecognised code is passed through unchanged, alongside the status-derived class,
        // with IsKnownCode false. A caller can therefore log or label it without mistaking it for
        // an enumerated disposition.
        return new Classification(statusClass, errorCode, false);
    }

    /// <summary>
    /// The class for a failure that happened before a status code existed:
    /// timeout, DNS, connection refused, TLS. Transient, and deliberately NOT
    /// routed through <see cref="ClassifyResponse"/> with a defaulted 503
    /// (ENGINEERING §5.6).
    /// </summary>
    public static Classification ClassifyTransportFailure()
        => new(ErrorClass.Transient, NetworkErrorCode, true);

    /// <summary>
    /// Whether this code carries an identity conclusion (WD2 P5 item 9;
    /// WD3 §4.5). The caller runs the pause and the credential checks off this
    /// one predicate.
    /// </summary>
    public static bool TripsIdentityBreaker(string? code)
        => code is not null && IdentityBreakerCodes.Contains(code);
}
