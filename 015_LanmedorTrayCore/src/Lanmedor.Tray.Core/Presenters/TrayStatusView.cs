namespace Lanmedor.Tray.Core.Presenters;

/// The tray status chip's colour family (BUILD_SPEC_V2 §6.8): green OK, amber warnings,
/// red errors, grey connecting/not-configured/paused/checks-pending. A platform
/// seam so the presenter stays host-agnostic (the layering rule) while the app layer
/// maps it to a Uno brush.
/// </summary>
public enum TrayColour
{
    Grey,
    Amber,
    Red,
    Green,
}
