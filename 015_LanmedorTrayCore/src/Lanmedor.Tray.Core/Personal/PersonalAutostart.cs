namespace Lanmedor.Tray.Core.Personal;

/// <summary>Autostart is one effective state with two storage writes.</summary>
public static class PersonalAutostart
{
    /// <summary>The single source of truth for the displayed and the effective state.</summary>
    public static bool IsEnabled(bool machineRunValue, bool userRunValue, bool optedOut) =>
        !optedOut && (machineRunValue || userRunValue);

    /// <summary>
    /// What enabling or disabling must write. An opt-out is written on every disable, so a stale Run
    /// value cannot silently turn autostart back on.
    /// </summary>
    public static AutostartWrite Save(bool enabled, bool machineRunValue) =>
        enabled
            ? new AutostartWrite(OptedOut: false, UserRunValue: !machineRunValue)
            : new AutostartWrite(OptedOut: true, UserRunValue: false);

    /// <summary>The per-user Run value is redundant when the machine value is present too.</summary>
    public static bool RemoveUserRunValue(bool machineRunValue, bool userRunValue) =>
        machineRunValue && userRunValue;
}
