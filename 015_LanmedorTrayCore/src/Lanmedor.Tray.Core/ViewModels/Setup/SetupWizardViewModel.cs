namespace Lanmedor.Tray.Core.ViewModels.Setup;

/// The wizard's four steps (BUILD_SPEC_V2 §13.4, §13.8 — four pages). Welcome is local; the rest read
/// the service state the breaker card already reads; "Checked once" is the service-recorded
/// <c>last_successful_connection</c> — one truth also driving the advisory completion rule below.
/// </summary>
public enum SetupWizardStep
{
    Welcome,
    Folder,
    Company,
    Check,
    Done,
}
