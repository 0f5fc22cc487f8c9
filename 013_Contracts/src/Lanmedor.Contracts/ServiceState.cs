using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// Service perspective (headline lines): present regardless of worker state, saying whether
/// the session and worker are there to ask; and the two worker jobs, outbound and inbound,
/// each inside the session.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ServiceState>))]
public enum ServiceState
{
    /// <summary>
    /// Starting is member zero, so an unset ServiceState reads as starting. Wire strings are
    /// lowercase.
    /// </summary>
    [JsonStringEnumMemberName("starting")] Starting,
    [JsonStringEnumMemberName("running")] Running,
    [JsonStringEnumMemberName("degraded")] Degraded,
    [JsonStringEnumMemberName("stopping")] Stopping,
    [JsonStringEnumMemberName("stopped")] Stopped,
}
