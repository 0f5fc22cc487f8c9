namespace Lanmedor.Settings;

/// <summary>
/// Who made the change.
/// </summary>
public sealed record ChangeActor(string WindowsUser, string Machine, string? UserSid = null)
{
    /// <summary>
    /// Not a positional parameter, so it stays false unless set in an initializer.
    /// </summary>
    public bool ManagesInstallation { get; init; }
}
