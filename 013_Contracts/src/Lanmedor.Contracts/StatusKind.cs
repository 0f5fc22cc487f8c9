using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// The two statusEvent.v1 payload kinds (architecture.md, SS. Manifest status events):
/// <see cref="State"/> carries one axis's state and <c>reasonCode</c>; <see cref="Warning"/>
/// carries a fixed warning code and a detail string.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StatusKind>))]
public enum StatusKind
{
    /// <summary>
    /// This is the payload discriminator: state carries an axis state and reasonCode, warning a
    /// code and detail.
    /// </summary>
    [JsonStringEnumMemberName("state")] State,
    [JsonStringEnumMemberName("warning")] Warning,
}
