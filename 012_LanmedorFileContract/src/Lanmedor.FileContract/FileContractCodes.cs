namespace Lanmedor.FileContract;

/// <summary>
/// Stable machine codes. No opaque numeric error identifiers.
/// </summary>
public static class FileContractCodes
{
    /// <summary>
    /// ManifestInvalid appears twice in PreSendOrder, both before and after
    /// ManifestSchemaUnsupported. An IndexOf lookup finds only the first position.
    /// </summary>
    public const string ManifestInvalid = "manifest_invalid";
    public const string ManifestSchemaUnsupported = "manifest_schema_unsupported";
    /// <summary>
    /// In PreSendOrder, a binding mismatch is reported after all manifest codes and before any XML
    /// code.
    /// </summary>
    public const string BindingMismatch = "binding_mismatch";

    /// <summary>
    /// Callers compare these string values directly. Changing one changes the reported code, not
    /// just the constant.
    /// </summary>
    public const string XmlMissing = "xml_missing";
    public const string XmlEmpty = "xml_empty";
    public const string XmlTooLarge = "xml_too_large";
    /// <summary>
    /// In PreSendOrder, the encoding check comes before the well-formedness check, and the SHA-256
    /// check comes after it.
    /// </summary>
    public const string EncodingNotUtf8 = "encoding_not_utf8";
    public const string XmlNotWellFormed = "xml_not_well_formed";
    public const string XmlSha256Mismatch = "xml_sha256_mismatch";
    public const string InvoiceNumberInvalid = "invoice_number_invalid";

    /// <summary>A temporary file was left behind.</summary>
    public const string TmpFileStale = "tmp_file_stale";

    /// <summary>A legacy year folder was found under OUTBOUND.</summary>
    public const string LegacyYearFolder = "outbound_legacy_year_folder";

    /// <summary>A manifest arrived after the file was claimed.</summary>
    public const string ManifestAfterClaim = "manifest_after_claim";

    /// <summary>The issue date is implausible.</summary>
    public const string IssueDateImplausible = "issue_date_implausible";

    /// <summary>A file of an unsupported kind.</summary>
    public const string UnsupportedFile = "unsupported_file";

    /// <summary>A reparse point was refused.</summary>
    public const string ReparsePointRefused = "reparse_point_refused";

    /// <summary>Preflight — the root cannot be reached.</summary>
    public const string RootUnreachable = "root_unreachable";

    /// <summary>Preflight — the root is not writable.</summary>
    public const string RootNotWritable = "root_not_writable";

    /// <summary>Preflight — the root is already owned by another application.</summary>
    public const string RootOwnedElsewhere = "root_owned_elsewhere";

    /// <summary>A UNC confinement violation.</summary>
    public const string UncConfinementViolation = "unc_confinement_violation";

    /// <summary>OUTBOUND is writable by too broad a set of principals.</summary>
    public const string OutboundWriteTooBroad = "outbound_write_too_broad";

    /// <summary>The root is a mapped drive; a UNC path must be used.</summary>
    public const string RootMappedDrive = "root_mapped_drive";

    /// <summary>OUTBOUND is not owned by the service account.</summary>
    public const string OutboundOwnerMismatch = "outbound_owner_mismatch";

    /// <summary>A claim folder was not recognised.</summary>
    public const string ClaimFolderUnrecognised = "claim_folder_unrecognised";

    /// <summary>The order in which the pre-send checks report their codes.</summary>
    public static IReadOnlyList<string> PreSendOrder { get; } =
    [
        ManifestInvalid,
        ManifestSchemaUnsupported,
        ManifestInvalid,
        BindingMismatch,
        XmlMissing,
        XmlEmpty,
        XmlTooLarge,
        EncodingNotUtf8,
        XmlNotWellFormed,
        XmlSha256Mismatch,
        InvoiceNumberInvalid,
    ];
}
