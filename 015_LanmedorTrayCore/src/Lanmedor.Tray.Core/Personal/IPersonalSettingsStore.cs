namespace Lanmedor.Tray.Core.Personal;

/// Where the personal settings live (DECISIONS.md D225): one file in the tray's own profile folder.
/// A machine-level tray gets this same per-user store — no machine-wide copy, deliberately (D225
/// alternative 2 rejected).
/// A machine-level fallback profile is ruled out (D240).
/// The seam exists so the view model can be exercised without disk; the shipping implementation is
/// <see cref="PersonalSettingsStore"/>.
/// The file is new, so it carries no <c>schema_version</c> — a field appears when its reader needs
/// one, exactly as D221 ruled for identical example files.
/// </summary>
public interface IPersonalSettingsStore
{
    /// The stored values, or all-default when the file is missing or unreadable (D221 quiet
    /// missing-state). Corruption is logged and renamed aside, never surfaced as a crash.
    Task<PersonalSettings> LoadAsync(CancellationToken cancellationToken);

    /// Persists every field the view model owns, whatever else the file holds. Best effort, like every
    /// tray write: a disk fault is logged and returned, never thrown into a toggle that is already
    /// applied in the view.
    Task SaveAsync(PersonalSettings settings, CancellationToken cancellationToken);
}

/// The two triggers that can start the tray (DECISIONS.md D225). The Autostart entry's command line
/// carries <c>--from-autostart</c>; the mode is <c>Interactive</c> when that marker is absent —
/// a desktop shortcut, a manual start, or the shell's own relaunch days in the Unrestricted window
/// (DECISIONS.md D27, which defaults that window on).
/// </summary>
public enum TrayLaunchMode
{
    /// A desktop shortcut, a manual start, or the shell's post-update relaunch — the tray shows.
    Interactive,

    /// The Autostart entry's command line carried the marker — the start-unclean window (DECISIONS.md
    /// D25) is four minutes rather than ninety seconds and the policy consults the stored choice.
    Autostart,
}

/// What the first pass (DECISIONS.md D225 §16) decided for this start. Exposed so the flow can be
/// exercised without a process; <see cref="ShowIcon"/> means the icon and the overview window, which is all
/// the v1 surface the tray's Main Window has.
/// </summary>
public enum AutostartDecision
{
    /// No marker: a deliberate start — show the icon and the overview window.
    ShowIcon,

    /// Marker present, the service is healthy, and the user left the pass on: nothing to sit for a day.
    ExitSilently,
}

/// The Settings text fields' own language (DECISIONS.md D225). <c>Sk</c> does not mean Slovenčina with
/// caron characters — plain ASCII diacritics, so nothing in the file is an encoding question.
/// </summary>
public enum UiLanguage
{
    Sk,
    En,
}
