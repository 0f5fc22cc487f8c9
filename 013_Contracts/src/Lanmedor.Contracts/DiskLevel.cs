using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// Threshold levels for a free-space sample (architecture.md). <see cref="Ok"/> is the meter's
/// color zero and shows nothing.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DiskLevel>))]
public enum DiskLevel
{
    /// <summary>
    /// Ok is member zero, so an unset DiskLevel reads as ok, the meter's no-color state.
    /// </summary>
    [JsonStringEnumMemberName("ok")] Ok,
    [JsonStringEnumMemberName("warning")] Warning,
    [JsonStringEnumMemberName("critical")] Critical,
}
