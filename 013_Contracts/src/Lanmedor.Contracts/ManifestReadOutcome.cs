namespace Lanmedor.Contracts;

/// <summary>
/// Outcome of decoding one manifest (architecture.md, SS. Manifest read outcomes).
/// </summary>
/// <remarks>
/// General manifest failures use the <see cref="ManifestReasonCodes"/> constants
/// (manifest_invalid, manifest_schema_unsupported).
/// </remarks>
public enum ManifestReadOutcome
{
    /// <summary>schemaVersion allowed; identity resolved.</summary>
    Accepted,

    /// <summary>Bad encoding, missing required field, or a field that fails validation.</summary>
    Invalid,

    /// <summary>schemaVersion not supported by this build.</summary>
    SchemaUnsupported,
}
