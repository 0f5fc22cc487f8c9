namespace Lanmedor.Contracts;

/// <summary>
/// Stable reason codes carried by validation and status events (architecture.md) and by the
/// long-poll reason code
/// (architecture-controlplane.md).
/// </summary>
/// <remarks>
/// These are independent constants shared by the client and the server, NOT a closed public
/// enum: the server may hand back a reason code that an older client build does not know yet;
/// every consumer treats an unknown value as a generic failure (warning, tray icon and badge,
/// no toast) with the raw value in the detail. Declaring one of these values grants the
/// worker no special behavior of its own.
/// </remarks>
public static class ManifestReasonCodes
{
    /// <summary>Bad encoding, missing required field, or a field that fails the contract rules.</summary>
    public const string ManifestInvalid = "manifest_invalid";

    /// <summary>The manifest's schemaVersion is not supported by this build.</summary>
    public const string ManifestSchemaUnsupported = "manifest_schema_unsupported";
}
