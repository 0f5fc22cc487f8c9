using System.Text.Json.Serialization;

namespace Lanmedor.Contracts.Settings;

/// <summary>
/// Parsed engine settings — rp_settings_v1: schema and settings version,
/// roots, server addresses, companies, routing rows and the timing and
/// limit knobs.
/// </summary>
public sealed record RpSettingsV1
{
    /// <summary>The only schema version this build accepts.</summary>
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>Compatibility lockdown — must equal CurrentSchemaVersion.</summary>
    public string SchemaVersion { get; init; } = CurrentSchemaVersion;

    public required long SettingsVersion { get; init; }

    /// <summary>The single configured root.</summary>
    public required string? Root { get; init; }

    public required string? PendingRoot { get; init; }

    public required ServerSettingsV1 Server { get; init; }

    /// <summary>Companies and their per-module branch arrangement.</summary>
    public required IReadOnlyList<CompanySettingsV1> Companies { get; init; }

    public required IReadOnlyList<RoutingRuleV1> Routing { get; init; }

    /// <summary>Scan cadence in seconds.</summary>
    public required int ScanIntervalSeconds { get; init; }

    /// <summary>Transient-failure retry cap.</summary>
    public required int RetryCap { get; init; }

    /// <summary>Max companies with live SSE watchers.</summary>
    public required int SseMaxCompanies { get; init; }

    public required DiskSettingsV1 Disk { get; init; }

    public required UpdateSettingsV1 Update { get; init; }

    /// <summary>
    /// Optional inbound section; left out of the written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InboundSettingsV1? Inbound { get; init; }

    /// <summary>
    /// True only when the Inbound section is present and its WriteManifest
    /// is set; not serialized.
    /// </summary>
    [JsonIgnore]
    public bool WriteInboundManifest => Inbound?.WriteManifest ?? false;
}

/// <summary>settings "Inbound" member — inbound options.</summary>
public sealed record InboundSettingsV1
{
    /// <summary>Gates writing of the inbound manifest.</summary>
    public required bool WriteManifest { get; init; }
}

public sealed record ServerSettingsV1
{
    public required string BaseUrl { get; init; }

    public required string PortalUrl { get; init; }
}

public sealed record CompanySettingsV1
{
    public required string CompanyId { get; init; }

    public required CompanyMode Mode { get; init; }

    public required IReadOnlyList<BranchSettingsV1> Branches { get; init; }

    public DateTimeOffset? KeyExpiresAt { get; init; }
}

/// <summary>One module's slot under a company.</summary>
public sealed record BranchSettingsV1
{
    public required ModuleId Module { get; init; }

    public required string Dic { get; init; }
}

/// <summary>
/// One resolved participant-routing row.
/// </summary>
public sealed record RoutingRuleV1
{
    public required string ParticipantId { get; init; }

    public required string CompanyId { get; init; }

    public required ModuleId Module { get; init; }

    public required string Dic { get; init; }

    public required bool Active { get; init; }
}
