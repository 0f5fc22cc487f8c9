namespace Lanmedor.Tray.Core.Personal;

/// <summary>
/// What the tray remembers about its own user. A settings record, not access policy: nothing here may
/// grant or change a right, and the machine agent keeps owning authorization.
/// </summary>
public sealed record PersonalSettings(UiLanguage Language, bool AutostartEnabled)
{
    /// <summary>Slovak, with autostart on.</summary>
    public static readonly PersonalSettings Default = new(UiLanguage.Sk, AutostartEnabled: true);
}
