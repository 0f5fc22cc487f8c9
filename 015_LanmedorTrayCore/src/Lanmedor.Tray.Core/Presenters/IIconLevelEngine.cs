namespace Lanmedor.Tray.Core.Presenters;

/// The icon's colour (BUILD_SPEC_V2 §6.9): green OK, amber the service's displayed Degraded vocabulary
/// (Degraded/awaiting-first-connection/EmergencyLocalActive/impaired root health), red Unreachable/action
/// required, grey Paused. Host-agnostic — the UWP tray already shipped a two-state version
/// this must not replace (standards §8).
/// </summary>
public enum IconLevel
{
    Ok,
    Warning,
    Paused,
    Error,
}
