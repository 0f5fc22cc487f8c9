using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// One status event, one progression, independent axes (architecture.md, SS. State
/// model), in declaration order. The axis is the event's identity: each axis moves
/// monotonically and emits once per value, so every axis keeps its own event stream and edge
/// state; transition detection compares the event's own predecessor, never another axis's.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StatusAxis>))]
public enum StatusAxis
{
    /// <summary>
    /// These wire names are PascalCase and match the members, unlike the lowercase enums. Changing
    /// either side breaks existing event streams.
    /// </summary>
    [JsonStringEnumMemberName("Transfer")] Transfer,
    [JsonStringEnumMemberName("Validation")] Validation,
    [JsonStringEnumMemberName("Delivery")] Delivery,
    [JsonStringEnumMemberName("Tdd")] Tdd,
    [JsonStringEnumMemberName("Inbound")] Inbound,
}
