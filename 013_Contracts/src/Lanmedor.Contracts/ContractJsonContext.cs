using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Lanmedor.Contracts
{
    /// <summary>
    /// Shared STJ context for RP contract types. Reflection-free; source-gen only.
    /// Naming: camelCase properties; enums as strings.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true,
        AllowTrailingCommas = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        Converters = new[] { typeof(UtcTimestampJsonConverter) })]
    [JsonSerializable(typeof(OutboundManifestV1))]
    [JsonSerializable(typeof(InboundManifestV1))]
    [JsonSerializable(typeof(StatusEventV1))]
    [JsonSerializable(typeof(HealthV1))]
    public sealed partial class ContractJsonContext : JsonSerializerContext
    {
    }
}
