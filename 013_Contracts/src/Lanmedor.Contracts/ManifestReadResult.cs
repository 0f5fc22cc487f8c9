namespace Lanmedor.Contracts;

/// <summary>Result of <see cref="OutboundManifestReader.Read"/>.</summary>
/// <param name="FailedKeyword">
/// Keyword identifying the check that rejected the read (the JSON Schema
/// keyword when the read got as far as schema validation).
/// </param>
/// <param name="FailedLocation">
/// JSON Pointer location of the failure, when known. Use
/// <see cref="FailedKeyword"/>; never parse the diagnostic text.
/// </param>
public sealed record ManifestReadResult(
    ManifestReadOutcome Outcome,
    OutboundManifestV1? Manifest,
    string? FailedKeyword,
    string? FailedLocation)
{
    /// <summary>
    /// Stable quarantine reason code for a manifest that could not be
    /// admitted. <see langword="null"/> when <see cref="Outcome"/> is
    /// <see cref="ManifestReadOutcome.Accepted"/>.
    /// </summary>
    public string? ReasonCode => Outcome switch
    {
        ManifestReadOutcome.Invalid => "manifest_invalid",
        ManifestReadOutcome.SchemaUnsupported => "manifest_schema_unsupported",
        _ => null,
    };
}
