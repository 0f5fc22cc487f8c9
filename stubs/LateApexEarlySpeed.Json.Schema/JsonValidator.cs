// Stand-in for the LateApexEarlySpeed.Json.Schema package, which no registry here serves.
// It holds only the members Lanmedor.Contracts.ContractValidator calls, and hands the schema
// work on to the served JsonSchema.Net.
using System.Text.Json;
using Json.Schema;

namespace LateApexEarlySpeed.Json.Schema;

/// <summary>The options a validator is built with; the contract schemas need none of their own.</summary>
public sealed class JsonValidatorOptions
{
}

/// <summary>A JSON Schema compiled from its text, validating one JSON document at a time.</summary>
public sealed class JsonValidator
{
    private readonly JsonSchema _schema;

    public JsonValidator(string jsonSchema, JsonValidatorOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(jsonSchema);
        // A registry of its own, so two validators of one schema $id do not collide.
        _schema = JsonSchema.FromText(jsonSchema, new BuildOptions { SchemaRegistry = new SchemaRegistry() });
    }

    /// <summary>Validates <paramref name="jsonInstance"/>; the errors are listed in evaluation order, root first.</summary>
    public ValidationResult Validate(string jsonInstance)
    {
        using var document = JsonDocument.Parse(jsonInstance);
        var results = _schema.Evaluate(
            document.RootElement, new EvaluationOptions { OutputFormat = OutputFormat.List, RequireFormatValidation = true });
        if (results.IsValid)
        {
            return new ValidationResult(true, []);
        }

        var errors = new List<ValidationError>();
        foreach (var node in (results.Details ?? []).Prepend(results))
        {
            if (node.Errors is null)
            {
                continue;
            }

            foreach (var keyword in node.Errors.Keys)
            {
                // A false schema (additionalProperties: false) files its error under no keyword.
                var name = keyword.Length > 0 || node.EvaluationPath.SegmentCount == 0
                    ? keyword
                    : node.EvaluationPath[node.EvaluationPath.SegmentCount - 1].ToString();
                errors.Add(new ValidationError(name, node.InstanceLocation.ToString()));
            }
        }

        return new ValidationResult(false, errors);
    }
}

/// <summary>The outcome of one validation.</summary>
public sealed class ValidationResult(bool isValid, IReadOnlyList<ValidationError> validationErrors)
{
    public bool IsValid { get; } = isValid;

    public IReadOnlyList<ValidationError> ValidationErrors { get; } = validationErrors;
}

/// <summary>One failed keyword and the JSON Pointer of the instance it failed on.</summary>
public sealed class ValidationError(string keyword, string instanceLocation)
{
    public string Keyword { get; } = keyword;

    public string InstanceLocation { get; } = instanceLocation;
}
