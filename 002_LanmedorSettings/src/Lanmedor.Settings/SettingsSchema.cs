using System.Reflection;
using Lanmedor.Contracts;

namespace Lanmedor.Settings;

/// <summary>
/// The embedded `rp-settings.v1` JSON Schema and its validator.
/// </summary>
public static class SettingsSchema
{
    /// <summary>Manifest resource name of the embedded schema.</summary>
    public const string ResourceName = "Rp.Settings.Schemas.rp-settings.v1.schema.json";

    /// <summary>The embedded schema text.</summary>
    public static string Text { get; } = Load();

    /// <summary>
    /// Validates a UTF-8 settings document against the embedded `rp-settings.v1` schema.
    /// Thin wrapper over `Rp.Contracts.ContractValidator`.
    /// </summary>
    public static SchemaValidationResult Validate(ReadOnlySpan<byte> utf8Json) => ContractValidator.Validate(Text, utf8Json);

    private static string Load()
    {
        using var stream = typeof(SettingsSchema).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded schema resource missing: {ResourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
