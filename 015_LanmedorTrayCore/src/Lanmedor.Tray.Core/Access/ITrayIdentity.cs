namespace Lanmedor.Tray.Core.Access;

/// The tray process's own identity, for the help line's "attach your username, machine name and log
/// folder" (DECISIONS.md D149) and the Cockpit's Diagnostics body — registered, not a static class, so
/// tests pin the three fields without spawning a process and the same call answers in both places.
public interface ITrayIdentity
{
    /// <c>DOMAIN\user</c> — the raw form, because that is the token the integrator and the service's
    /// SAM-name fallback speak.
    string AccountName { get; }

    /// The NetBIOS computer name a help-desk user reads back to an admin.
    string ComputerName { get; }

    /// The running exe's full path, or the launcher's <c>rp-tray-host.exe</c> beside the assembly when
    /// that cannot be read. Empty on a host that reported neither — the Diagnostics line then reads as
    /// unavailable rather than claiming a path it does not have.
    string TrayExecutablePath { get; }
}
