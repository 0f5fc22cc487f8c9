/*
 * Records that describe a claim: ClaimedItem keeps the claim folder and whichever of the manifest
 * and XML names it holds, joining each into a path; ClaimResult pairs an outcome with an optional
 * item and fault.
 */
namespace Lanmedor.FileContract;

/// <summary>A pair removed from <c>outbound/</c> and now owned by exactly one consumer.</summary>
public sealed record ClaimedItem(
    string ClaimId,
    ErpBranch Branch,
    string ClaimDirectory,
    string? ManifestFileName,
    string? XmlFileName)
{
    public string? ManifestPath => ManifestFileName is null
        ? null
        : Path.Join(ClaimDirectory, ManifestFileName);

    public bool WithoutManifest => ManifestFileName is null;

    /// <summary>
    /// Stays null until the XML has been moved into the claim folder or found there.
    /// </summary>
    public string? XmlPath => XmlFileName is null ? null : Path.Join(ClaimDirectory, XmlFileName);
}

public sealed record ClaimResult(
    ClaimOutcome Outcome,
    ClaimedItem? Item,
    FileFaultKind? Fault);
