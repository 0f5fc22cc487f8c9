namespace Lanmedor.Engine;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSerializable(typeof(TraySessionsRecordV1))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    AllowDuplicateProperties = false,
    RespectNullableAnnotations = true,
    AllowTrailingCommas = false,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
internal sealed partial class TraySessionsJsonContext : JsonSerializerContext
{
}
