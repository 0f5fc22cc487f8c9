using System.Text.Json.Serialization;

namespace Lanmedor.Ipc;

/// <summary>
/// Source-generated <see cref="System.Text.Json"/> context for editor authorization audit JSONL lines (UI clients may not be startup-coupled to Core).
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = [typeof(Lanmedor.Contracts.UtcTimestampJsonConverter)])]
[JsonSerializable(typeof(AuthorizationAuditEntry))]
public sealed partial class AuthorizationAuditJsonContext : JsonSerializerContext
{
}
