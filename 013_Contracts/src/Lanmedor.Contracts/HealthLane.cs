using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// One per worker (outbound and inbound), each with its own service entry, identity and health
/// state (architecture.md, SS. Single source model: one health schema, two lanes).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<HealthLane>))]
public enum HealthLane
{
    /// <summary>
    /// These are the same lowercase strings as StatusDirection, but this is a separate type naming
    /// a worker lane.
    /// </summary>
    [JsonStringEnumMemberName("outbound")] Outbound,
    [JsonStringEnumMemberName("inbound")] Inbound,
}
