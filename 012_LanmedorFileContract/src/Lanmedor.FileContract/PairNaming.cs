using Lanmedor.Contracts;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>
/// The names of an outbound pair: <c>&lt;base&gt;.xml</c> and <c>&lt;base&gt;.manifest.json</c>, and
/// the producer's staging files, which start with the name they will become and end in
/// <c>.tmp</c> (<c>X.xml.tmp</c>, <c>X.manifest.json.1234.tmp</c>).
/// </summary>
public static class PairNaming
{
    public const string ManifestExtension = ".manifest.json";
    public const string XmlExtension = ".xml";

    /// <summary>A manifest: <c>*.manifest.json</c>, exactly so spelled.</summary>
    public static bool IsManifest(string name) =>
        name.Length > ManifestExtension.Length && name.EndsWith(ManifestExtension, StringComparison.Ordinal);

    /// <summary>An XML: <c>*.xml</c> in any letter case.</summary>
    public static bool IsXml(string name) =>
        name.Length > XmlExtension.Length && name.EndsWith(XmlExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>A staging file: <c>*.tmp</c> in any letter case.</summary>
    public static bool IsTmp(string name) => name.EndsWith(AtomicFile.TmpExtension, StringComparison.OrdinalIgnoreCase);

    public static string ManifestBase(string manifestName) => manifestName[..^ManifestExtension.Length];

    public static string XmlBase(string xmlName) => xmlName[..^XmlExtension.Length];

    /// <summary>The manifest that belongs to an XML by name.</summary>
    public static string ManifestNameOf(string xmlName) => XmlBase(xmlName) + ManifestExtension;

    /// <summary>The names the staging files among <paramref name="names"/> will become.</summary>
    public static HashSet<string> TmpTargets(IEnumerable<string> names)
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names.Where(IsTmp))
        {
            var staged = name[..^AtomicFile.TmpExtension.Length];
            var manifest = staged.LastIndexOf(ManifestExtension, StringComparison.Ordinal);
            var xml = staged.LastIndexOf(XmlExtension, StringComparison.OrdinalIgnoreCase);
            var end = manifest > 0 ? manifest + ManifestExtension.Length
                : xml > 0 ? xml + XmlExtension.Length
                : staged.Length;
            targets.Add(staged[..end]);
        }

        return targets;
    }

    /// <summary>
    /// The XML a manifest names: its <c>xmlFileName</c> when the manifest was read and names a bare
    /// <c>.xml</c> file, otherwise the manifest's own base with <c>.xml</c>.
    /// </summary>
    public static string ExpectedXmlName(string manifestName, ManifestReadResult manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var named = manifest.Manifest?.XmlFileName;
        return named is not null && IsBareXmlName(named) ? named : ManifestBase(manifestName) + XmlExtension;
    }

    internal static bool IsBareXmlName(string name) =>
        IsXml(name) && Path.GetFileName(name) == name && name.IndexOfAny(['/', '\\', ':']) < 0
        && !name.Any(char.IsControl) && !FileNaming.IsReservedDeviceName(name);
}
