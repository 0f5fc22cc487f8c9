namespace Lanmedor.Tray.Core.Personal;

using Lanmedor.Settings;

/// <summary>
/// The one decision at tray start: the icon appears, or there is no tray at all. It only applies
/// to an automatic launch: an interactive start always shows the icon. On autostart, a user who
/// opted out, or a known standard user with no visible company, sees none; when the facts are
/// unknown, the icon is shown.
/// </summary>
public static class AutostartGate
{
    /// <summary>Show the icon, or leave without creating any.</summary>
    public static AutostartDecision Decide(
        TrayLaunchMode mode,
        bool optedOut,
        bool? isAdmin,
        int? visibleCompanies) =>
        mode != TrayLaunchMode.Autostart ? AutostartDecision.ShowIcon :
        optedOut ? AutostartDecision.ExitSilently :
        isAdmin == false && visibleCompanies == 0 ? AutostartDecision.ExitSilently :
        AutostartDecision.ShowIcon;
}
