namespace Lanmedor.Tray.Core.Shell;

/// The tray-visible-layer seam (BUILD_SPEC_V2 §6.8, §15) — one more piece of the shell wiring
/// §17 brackets with "built by the integrator".
/// </summary>
public interface IShellHost
{
    /// Opens the main window for real (north star: never a synthesised click, never manual set
    /// of the window's open flag).
    void ShowMainWindow();

    /// The tray-menu Exit handler (decision 9): a user who clicked tray Exit sees the process
    /// end, and the shutdown lock merely makes dependent services shut down in order.
    void ExitTray();
}
