namespace Lanmedor.Tray.Core.Personal;

/// <summary>
/// The consequence of a save: which autostart state to write for this user. The machine agent's Run
/// value is deliberately not represented, so this decision cannot reach it.
/// </summary>
public sealed record AutostartWrite(bool OptedOut, bool UserRunValue);
