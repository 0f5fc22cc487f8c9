namespace Lanmedor.Settings;

/// <summary>Environment facts the validator needs but cannot observe itself.</summary>
public sealed record SettingsValidationOptions(bool AllowDevHostHttp = false)
{
    /// <summary>Production posture: <see cref="AllowDevHostHttp" /> is off.</summary>
    public static SettingsValidationOptions Production { get; } = new();
}
