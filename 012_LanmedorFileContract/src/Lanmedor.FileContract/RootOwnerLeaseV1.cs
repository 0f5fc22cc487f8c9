using System.Text.Json.Serialization;

namespace Lanmedor.FileContract;

/// <summary>
/// v1 wire form of the root owner lease.
/// </summary>
internal sealed record RootOwnerLeaseV1
{
    /// <summary>
    /// Not marked required, so JSON lacking it still deserializes, leaving null, unlike the
    /// required members below.
    /// </summary>
    public string? SchemaVersion { get; init; }

    public required string InstallationId { get; init; }
    public required string Host { get; init; }

    /// <summary>Advanced by one per heartbeat write.</summary>
    public required long Heartbeat { get; init; }

    public DateTime? WrittenAtUtc { get; init; }
}
