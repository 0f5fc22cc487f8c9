namespace Lanmedor.Contracts.Settings
{
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Provides a <see cref="JsonSerializerContext"/> instance that can be configured using statically known JSON serialization settings.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = false,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        Converters = new[] { typeof(global::Lanmedor.Contracts.UtcTimestampJsonConverter) })]
    [JsonSerializable(typeof(global::Lanmedor.Contracts.Settings.ChangeLogEntryV1))]
    public sealed partial class ChangeLogJsonContext : JsonSerializerContext
    {
    }
}
