namespace Lanmedor.Contracts;

/// <summary>
/// Per-schema contract vocabulary (architecture.md, SS. Version policy): every JSON schema carries
/// its own schemaVersion string ("1.0"; patch additions allowed). Crossing a worker's {owner}
/// capability-root boundary is a major bump: a new worker identity and capability root, so the
/// major digit in the identity segment (".../v1/...") keeps its major-number meaning end to end.
/// </summary>
public static class ContractVersions
{
    /// <summary>The current schemaVersion of every contract schema (patch additions allowed).</summary>
    public const string V1 = "1.0";

    /// <summary>
    /// The major contract version this build supports: the "1" of ".../v1/...". A schemaVersion
    /// whose major number differs (a new worker identity) is unsupported here and triggers
    /// <c>manifest_schema_unsupported</c>.
    /// </summary>
    public const int SupportedMajor = 1;
}
