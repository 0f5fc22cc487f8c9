namespace Lanmedor.FileContract;

/// <summary>One outbound pair found by a scan and not yet claimed.</summary>
/// <remarks>
/// <b>A pair is not necessarily two halves.</b> It may hold the manifest and the XML, the manifest alone,
/// or the XML alone. A half that does not exist is <c>null</c>, never guessed at.
/// </remarks>
/// <param name="Branch">The branch the pair belongs to.</param>
/// <param name="ManifestPath">The <c>.manifest.json</c>, or <c>null</c> when only the XML is present.</param>
/// <param name="XmlPath">The <c>.xml</c> alongside <paramref name="ManifestPath"/>, or <c>null</c> when none
/// exists.</param>
public sealed record OutboundCandidate(ErpBranch Branch, string? ManifestPath, string? XmlPath)
{
    /// <summary>The path that identifies the pair: the manifest when present, otherwise the XML.</summary>
    /// <exception cref="InvalidOperationException">The candidate names neither a manifest nor an XML.</exception>
    internal string Key => ManifestPath ??
                           XmlPath ?? throw new InvalidOperationException("A candidate names a manifest or an XML.");
}
