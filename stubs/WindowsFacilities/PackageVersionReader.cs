// Stand-in for the MSI property reader (Lanmedor.Service.Windows MsiProductVersionReader, which
// queries the staged .msi's Property table through msi.dll) on a machine without Windows
// Installer: the stand-in package is a UTF-8 JSON object whose "ProductVersion" and
// "RpUpdateChannel" members are the properties an MSI would carry, e.g.
// {"ProductVersion":"1.3.0","RpUpdateChannel":"pilot"}.
using System.Text.Json;
using Lanmedor.Contracts.Update;
using Lanmedor.Update.Abstractions;

namespace WindowsFacilities;

/// <summary>Reads the properties of a stand-in installer package.</summary>
public sealed class PackageVersionReader : IInstallerVersionReader
{
    private const long MaxPackageBytes = 1024 * 1024;
    private const int MaxValueLength = 64;

    /// <summary>The package's ProductVersion; null when missing, unreadable or not a product version.</summary>
    public RpProductVersion? ReadProductVersion(string stagedFilePath) =>
        RpProductVersion.TryParse(ReadProperty(stagedFilePath, "ProductVersion"), out var version) ? version : null;

    /// <summary>The package's RpUpdateChannel; null when missing, unreadable or empty.</summary>
    public string? ReadUpdateChannel(string stagedFilePath) =>
        ReadProperty(stagedFilePath, "RpUpdateChannel") is { Length: > 0 } channel ? channel : null;

    private static string? ReadProperty(string path, string name)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path) || new FileInfo(path).Length > MaxPackageBytes)
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: <= MaxValueLength } text
                    ? text
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
