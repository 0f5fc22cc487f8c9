using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.Shell;

/// The dedicated server-notifications seam (prefbugfix §2 round 3, §1.4/F97): one place that
/// turns service notifications into visible movement — the in-window toast strip today, the
/// tray region and/or Windows toasts later (those two are not built anywhere — F105).
/// </summary>
public interface IToastService
{
    void Show(string title, string text, StatusTone tone);
    void ShowSetupPrompt(string title, string text);
}
