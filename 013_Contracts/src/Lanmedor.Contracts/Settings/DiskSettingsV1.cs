namespace Lanmedor.Contracts.Settings;

/// <summary>
/// Embedded under <see cref="ResultUpdateSettingsV1.Disk"/>.
/// Monitored OpLog volume thresholds (spec §5.6).
/// Percent thresholds are fractions (0.05 = 5%), NOT percentages.
/// </summary>
public sealed record DiskSettingsV1
{
    /// <summary>Volume-free percent below which warning is raised. 0.0..1.0.</summary>
    public required double WarningPercent { get; init; }

    /// <summary>Volume-free bytes below which warning is raised.</summary>
    public required long WarningBytes { get; init; }

    /// <summary>Volume-free percent below which critical is raised.</summary>
    public required double CriticalPercent { get; init; }

    /// <summary>Volume-free bytes below which critical is raised.</summary>
    public required long CriticalBytes { get; init; }
}
