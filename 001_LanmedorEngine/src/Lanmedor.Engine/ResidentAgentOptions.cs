/*
 * Holds the agent's startup settings as an immutable record: two required values the caller must
 * set, with the rest defaulting to shared contract constants, the host machine name and fixed
 * intervals. Validate checks the rules in order and throws InvalidOperationException, whose
 * message is an audit reason code, at the first one that fails; it then hands off to the
 * monitoring, outbound and inbound option groups.
 */
using Lanmedor.Contracts.Frame;
using Lanmedor.Contracts.Update;
using Lanmedor.Core.Mapping;
using Lanmedor.Engine.Inbound;
using Lanmedor.Engine.Monitoring;
using Lanmedor.Engine.Outbound;
namespace Lanmedor.Engine;
/// <summary>
/// Startup configuration. Compiled defaults.
/// </summary>
public sealed record ResidentAgentOptions
{
    // -- Startup paths (required, validated fully-qualified) --
    public required string DataRoot { get; init; }
    public required string ProductVersion { get; init; }
    // -- Channel endpoints (compiled defaults) --
    public string DefaultServerUrl { get; init; } = HttpChannelContract.DefaultServerUrl;
    public string DefaultPortalUrl { get; init; } = HttpChannelContract.DefaultPortalUrl;
    public bool DefaultUpdateEnabled { get; init; }
    /// <summary>
    /// Only the exact lowercase text "true" yields true, so "True", " true" or null all give false.
    /// </summary>
    public static bool ParseUpdateEnabledDefault(string stamp) =>
        string.Equals(stamp, "true", StringComparison.Ordinal);
    public bool AllowDevHostHttp { get; init; }
    public string UpdateChannel { get; init; } = UpdateContract.StableChannel;
    public string PinnedPublisher { get; init; } = string.Empty;
    public string ManifestKeyPin { get; init; } = string.Empty;
    public string PipeName { get; init; } = IpcContract.PipeName;
    public string MachineName { get; init; } = Environment.MachineName;
    public bool EnableFileWatcher { get; init; } = true;
    public MonitoringOptions Monitoring { get; init; } = new();
    public OutboundEngineOptions Outbound { get; init; } = new();
    public InboundEngineOptions Inbound { get; init; } = new();
    public TimeSpan UpdateCheckInterval { get; init; } = TimeSpan.FromDays(1);
    public TimeSpan UpdateInstallPollInterval { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan MaintenanceInterval { get; init; } = TimeSpan.FromDays(1);
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Null means no degraded reason; any other value must map through StateMapper.ClosedCode or
    /// Validate throws.
    /// </summary>
    public string? StartupDegradedReasonCode { get; init; }
    /// <summary>Fail-closed validation.</summary>
    public void Validate()
    {
        // Relative or drive-relative paths such as "data" or "C:data" fail here.
        if (string.IsNullOrWhiteSpace(DataRoot) || !Path.IsPathFullyQualified(DataRoot))
            throw new InvalidOperationException(AuditReasonCode.DataRootInvalid);
        if (!RpProductVersion.TryParse(ProductVersion, out _))
            throw new InvalidOperationException(AuditReasonCode.ProductVersionInvalid);
        if (string.IsNullOrWhiteSpace(PipeName) || string.IsNullOrWhiteSpace(MachineName)
            || string.IsNullOrWhiteSpace(UpdateChannel))
            throw new InvalidOperationException(AuditReasonCode.EngineOptionsInvalid);
        // Only closed codes may be injected.
        if (StartupDegradedReasonCode is not null
            && StateMapper.ClosedCode(StartupDegradedReasonCode) is null)
            throw new InvalidOperationException(AuditReasonCode.EngineOptionsInvalid);
        // Each interval must be strictly positive, so a StopTimeout of TimeSpan.Zero throws.
        if (UpdateCheckInterval <= TimeSpan.Zero || UpdateInstallPollInterval <= TimeSpan.Zero
            || MaintenanceInterval <= TimeSpan.Zero || StopTimeout <= TimeSpan.Zero)
            throw new InvalidOperationException(AuditReasonCode.EngineIntervalInvalid);
        // Nested option groups are checked only after every top-level rule passes, so the first
        // failure reported is always a top-level one when several exist.
        Monitoring.Validate();
        Outbound.Validate();
        Inbound.Validate();
    }
}
