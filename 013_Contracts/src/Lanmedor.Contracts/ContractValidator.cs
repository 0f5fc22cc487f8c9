/*
 * Validates a UTF-8 JSON payload against a contract schema: the bytes are strictly decoded and
 * parsed first, then the decoded text goes to the schema validator, and only the first schema
 * error is reported.
 */
using System.Text;
using System.Text.Json;
using LateApexEarlySpeed.Json.Schema;

namespace Lanmedor.Contracts;

public static class ContractValidator
{
    private const int MaxDepth = 16;

    /// <summary>
    /// Trailing commas, comments, duplicate property names or nesting deeper than 16 levels make a
    /// payload fail as "json" before any schema check.
    /// </summary>
    internal static JsonDocumentOptions StrictDocumentOptions { get; } = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = MaxDepth,
        AllowDuplicateProperties = false
    };

    public static SchemaValidationResult Validate(ContractSchema schema, ReadOnlySpan<byte> utf8Json)
        => Validate(ContractSchemas.GetText(schema), utf8Json);

    public static SchemaValidationResult Validate(string schemaText, ReadOnlySpan<byte> utf8Json)
    {
        ArgumentException.ThrowIfNullOrEmpty(schemaText);
        string json;
        try
        {
            json = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(utf8Json);
            // Parsing only serves to throw JsonException for rejected input; the document is
            // disposed at once.
            using var _ = JsonDocument.Parse(json, StrictDocumentOptions);
        }
        catch (DecoderFallbackException)
        {
            return SchemaValidationResult.Invalid("utf8", pointer: string.Empty);
        }
        catch (JsonException)
        {
            return SchemaValidationResult.Invalid("json", pointer: string.Empty);
        }

        var result = new JsonValidator(schemaText, ContractValidatorOptions.Create()).Validate(json);
        if (result.IsValid)
        {
            return SchemaValidationResult.Valid;
        }

        var first = result.ValidationErrors.FirstOrDefault();
        // With no listed error, the keyword falls back to "schema" and the pointer is null.
        return new SchemaValidationResult(false, first?.Keyword ?? "schema", first?.InstanceLocation?.ToString());
    }
}
