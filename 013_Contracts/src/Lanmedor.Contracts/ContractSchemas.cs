using System.Collections.Frozen;
using System.Text.Json;
using LateApexEarlySpeed.Json.Schema;

namespace Lanmedor.Contracts;

/// <summary>The outcome of checking one document against a schema: the first failed keyword and
/// the JSON Pointer of the value it failed on.</summary>
public sealed record SchemaValidationResult(bool IsValid, string? FailedKeyword, string? FailedLocation)
{
    public static SchemaValidationResult Valid { get; } = new(true, null, null);

    public static SchemaValidationResult Invalid(string keyword, string pointer) => new(false, keyword, pointer);
}

/// <summary>The schemaVersion each contract document is written with.</summary>
public static class SchemaVersions
{
    public const string Health = ContractVersions.V1;
}

/// <summary>The options the contract schemas are validated with.</summary>
public static class ContractValidatorOptions
{
    public static JsonValidatorOptions Create() => new();
}

/// <summary>The committed contract schemas, embedded in this assembly.</summary>
public static class ContractSchemas
{
    private static readonly FrozenDictionary<ContractSchema, string> Texts =
        Enum.GetValues<ContractSchema>().ToFrozenDictionary(schema => schema, Load);

    private static readonly FrozenDictionary<ContractSchema, FrozenSet<string>> Properties =
        Texts.ToFrozenDictionary(pair => pair.Key, pair => TopLevel(pair.Value));

    /// <summary>The schema's text.</summary>
    public static string GetText(ContractSchema schema) => Texts[schema];

    /// <summary>The names of the schema's top-level properties.</summary>
    public static FrozenSet<string> TopLevelPropertyNames(ContractSchema schema) => Properties[schema];

    private static string Load(ContractSchema schema)
    {
        var name = schema switch
        {
            ContractSchema.OutboundManifestV1 => "outbound-manifest-v1",
            ContractSchema.InboundManifestV1 => "inbound-manifest-v1",
            ContractSchema.StatusEventV1 => "rp-status-event.v1",
            ContractSchema.HealthV1 => "rp-health.v1",
            _ => throw new ArgumentOutOfRangeException(nameof(schema), schema, null),
        };
        using var stream = typeof(ContractSchemas).Assembly.GetManifestResourceStream(
                $"Lanmedor.Contracts.Schemas.{name}.schema.json")
            ?? throw new InvalidOperationException($"The schema {name} is not embedded.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static FrozenSet<string> TopLevel(string schemaText)
    {
        using var document = JsonDocument.Parse(schemaText);
        return document.RootElement.GetProperty("properties").EnumerateObject()
            .Select(property => property.Name).ToFrozenSet(StringComparer.Ordinal);
    }
}
