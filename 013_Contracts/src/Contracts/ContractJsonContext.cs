using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

[JsonSourceGenerationOptions(
WriteIndented                   = true,
PropertyNamingPolicy            = JsonKnownNamingPolicy.CamelCase,
UnmappedMemberHandling          = JsonUnmappedMemberHandling.Skip,
ReadCommentHandling             = JsonCommentHandling.Disallow,
AllowTrailingCommas             = false,
AllowDuplicateProperties        = false,
RespectNullableAnnotations      = true,
Converters                      = [ typeof(UtcTimestampJsonConverter) ]
)]
[JsonSerializable(typeof(OutboundManifestV1))]
[JsonSerializable(typeof(InboundManifestV1))]
[JsonSerializable(typeof(StatusEventV1))]
[JsonSerializable(typeof(HealthV1))]
public sealed partial class ContractJsonContext : JsonSerializerContext;
