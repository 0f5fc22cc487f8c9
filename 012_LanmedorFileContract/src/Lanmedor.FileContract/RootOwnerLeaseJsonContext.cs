using System.Text.Json.Serialization;

namespace Lanmedor.FileContract;

/// <summary>The JSON of <c>.rp-owner.json</c>: camelCase, like the other contract files.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(RootOwnerLeaseV1))]
internal sealed partial class RootOwnerLeaseJsonContext : JsonSerializerContext;
