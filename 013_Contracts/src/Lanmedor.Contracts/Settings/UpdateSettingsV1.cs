namespace Lanmedor.Contracts.Settings;

/// <summary>Embedded under <see cref="ResultUpdateSettingsV1.Update"/>.</summary>
public sealed record UpdateSettingsV1
{
    /// <summary>Master enable flag.</summary>
    public required bool Enabled { get; init; }

    /// <summary>Window start in "HH:mm" 24h format (local time).</summary>
    public required string WindowStart { get; init; }

    /// <summary>Window end in "HH:mm" 24h format (local time).</summary>
    public required string WindowEnd { get; init; }
}
