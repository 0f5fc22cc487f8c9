using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>The two-valued data direction; operational data only, never a status value (architecture.md).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<StatusDirection>))]
public enum StatusDirection
{
    /// <summary>
    /// These are the same strings as HealthLane, but this distinct type means data direction only.
    /// </summary>
    [JsonStringEnumMemberName("outbound")] Outbound,
    [JsonStringEnumMemberName("inbound")] Inbound,
}
