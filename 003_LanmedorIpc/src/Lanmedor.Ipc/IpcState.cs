using System.Text.Json.Serialization;
using Lanmedor.Contracts;

namespace Lanmedor.Ipc;

/// <summary>One company's lane state as the GUI's status card needs it: the effective mode plus what the lanes are doing. The full structured reason arrives with the full state DTO in US-204; the coarse pause code is what the status-card trigger precedence reads.</summary>
public sealed record CompanyLaneSnapshot(
    string CompanyId,
    CompanyMode Mode,
    bool OutboundPaused,
    bool InboundPaused,
    string? PauseCode,
    DateTimeOffset? KeyExpiresAtUtc = null,
    bool? BreakerTripped = null)
{
    /// <summary>When the company's key expires — serialised only when known: absent means "not known to this resident yet" (ADR-207 point 3), distinct from a lane that is simply not paused.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? KeyExpiresAtUtc { get; init; } = KeyExpiresAtUtc;

    /// <summary>Whether the company's sustained-backlog breaker (ADR-205) has tripped: `true` and `false` are both real and distinct, and an absent value means "not known to this resident yet" — older residents never send the field, so the GUI reads absence as unknown. Defaulted rather than required to keep those residents' snapshots decodable.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? BreakerTripped { get; init; } = BreakerTripped;
}
