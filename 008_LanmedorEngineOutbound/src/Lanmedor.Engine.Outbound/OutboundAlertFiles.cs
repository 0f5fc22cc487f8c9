namespace Lanmedor.Engine.Outbound;

/// <summary>Literal alert codes the outbound service emits.</summary>
public static class OutboundAlertCodes
{
    /// <summary>
    /// The response echoed a different local correlation key for a changes-backed index.
    /// </summary>
    public const string IdempotencyEchoMismatch = "idempotency_echo_mismatch";

    /// <summary>
    /// A documents-endpoint response's billing mode disagrees with the integration's configured
    /// mode.
    /// </summary>
    public const string ModeMismatch = "mode_mismatch";

    /// <summary>An earliest-open document has passed its C2 arrival deadline.</summary>
    public const string DeadlineAtRiskC2 = "deadline_at_risk_c2";

    /// <summary>One government XML identity was submitted under a second local transaction — a bug.</summary>
    public const string DuplicateDocument = "duplicate_document";

    /// <summary>A company status could not read an encrypted active credential secret.</summary>
    public const string MissingIntegrationCredential = "missing_integration_credential";

    /// <summary>
    /// A locally prepared payload no longer matches its submitted XML hash.
    /// </summary>
    public const string ClaimedXmlChanged = "xml_sha256_mismatch";

    /// <summary>
    /// The archival orchestrator refused a received envelope's routing plan.
    /// </summary>
    public const string ArchivePlanRefused = "archive_plan_refused";
}
