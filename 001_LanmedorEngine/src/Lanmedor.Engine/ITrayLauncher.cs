namespace Lanmedor.Engine;

/// <summary>
/// Whether a tray-launch record may be used.
/// </summary>
public enum TrayRecordVerdict
{
    /// <summary>Usable.</summary>
    Selected,
    /// <summary>Too old to be used.</summary>
    Stale,
    /// <summary>Not valid.</summary>
    Invalid,
}
