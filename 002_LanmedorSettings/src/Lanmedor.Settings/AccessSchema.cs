/*
 * Reads the embedded rp-access.v1 JSON schema text once, the first time the class is used, and
 * validates UTF-8 JSON bytes against it through ContractValidator.
 */
using Lanmedor.Contracts;

namespace Lanmedor.Settings;

/// <summary>
/// The embedded <c>rp-access.v1</c> schema (D60), used to classify a policy file's shape.
/// </summary>
public static class AccessSchema
{
    public const string ResourceName = "Rp.Settings.Schemas.rp-access.v1.schema.json";

    public static string Text { get; } = Load();

    public static SchemaValidationResult Validate(ReadOnlySpan<byte> utf8Json)
        => ContractValidator.Validate(Text, utf8Json);

    private static string Load()
    {
        // A missing resource throws here. Because Text is set by a static initializer, the first
        // use of the class surfaces it as a TypeInitializationException.
        using var stream = typeof(AccessSchema).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded schema resource missing: {ResourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
