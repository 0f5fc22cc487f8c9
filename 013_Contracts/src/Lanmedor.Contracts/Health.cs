/*
 * Records that make up version 1 of the health report: service state, connection and transfer
 * times, queue figures, free space on two volumes, per-company lane status and an optional
 * self-check. Every member except SchemaVersion and PausedLanes is required, so each object
 * initializer must set it, nullable ones included.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

public sealed record HealthV1
{
    /// <summary>
    /// Not required; it defaults to the shared health version constant, though an initializer may
    /// set another value.
    /// </summary>
    public string SchemaVersion { get; init; } = SchemaVersions.Health;
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    public required ServiceState ServiceState { get; init; }
    public required string RpVersion { get; init; }
    /// <summary>
    /// Required yet nullable: callers must assign it explicitly, writing null when there is no
    /// value.
    /// </summary>
    public required DateTimeOffset? LastSuccessfulConnectionAtUtc { get; init; }
    public required DateTimeOffset? LastSuccessfulTransferAtUtc { get; init; }
    public required long QueueSize { get; init; }
    public required long? OldestItemAgeSeconds { get; init; }
    public required string? LastErrorCode { get; init; }
    public required HealthVolumesV1 Volumes { get; init; }
    public required IReadOnlyList<HealthCompanyV1> Companies { get; init; }
    public required HealthSelfCheckV1? SelfCheck { get; init; }
}

public sealed record HealthVolumesV1
{
    public required HealthVolumeV1 Root { get; init; }
    public required HealthVolumeV1 RpData { get; init; }
}

public sealed record HealthVolumeV1
{
    public required long FreeBytes { get; init; }
    public required double FreePercent { get; init; }
    public required DiskLevel DiskLevel { get; init; }
    public required DateTimeOffset MeasuredAtUtc { get; init; }
}

public sealed record HealthCompanyV1
{
    public required string CompanyId { get; init; }
    public required DateTimeOffset? KeyExpiresAt { get; init; }
    public required bool LanePaused { get; init; }
    public required string? PauseReason { get; init; }
    public required bool StreamConnected { get; init; }
    /// <summary>
    /// Left out of serialized JSON when null, unlike the other nullable members here.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<HealthLane>? PausedLanes { get; init; }
}

public sealed record HealthSelfCheckV1
{
    public required DateTimeOffset CheckedAtUtc { get; init; }
    public required bool Passed { get; init; }
    public required IReadOnlyList<SelfCheckFailure> FailedChecks { get; init; }
}
