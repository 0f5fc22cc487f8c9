namespace Lanmedor.Tray.Core.Presenters;

/// What the tray's Overview status row shows (BUILD_SPEC_V2 §6.8): a coloured dot and one
/// fixed sentence. Colours: grey connecting/not-configured/paused/checks-pending,
/// amber warnings, red errors, green OK.
/// <summary>
/// <see cref="AwaitingFirstConnection"/> is the displayed promise of first-enable converging (F6): the
/// service is asked to run its first data pass at once, and until it completes the red service-off
/// phrases are false — this state is what keeps them away while that pass runs (M2).
/// <see cref="SelfCheckPending"/> (F12): the service cannot self-check offline, so the first pass is
/// gated on one — until the pass says otherwise, "no problems" is not said, same rule as F6.
/// <see cref="DiskWarning"/>/<see cref="DiskCritical"/> (BUILD_SPEC_V2 §6.8, DECISIONS.md D76): the
/// service-side disk-space checks (D74) judged the volume a constraint now — these two follow the
/// connection-trouble states and precede the last-run ones (green still wins).
/// </summary>
public enum TrayStatusKind
{
    Connecting,
    Unreachable,
    Degraded,
    NotConfigured,
    Paused,
    SelfCheckFailed,
    DiskCritical,
    AwaitingFirstConnection,
    SelfCheckPending,
    DiskWarning,
    Ok,
}
