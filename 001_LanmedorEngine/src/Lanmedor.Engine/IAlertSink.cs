using Lanmedor.Core;

namespace Lanmedor.Engine;

/// <summary>
/// Delivery of a local alert (<see cref="RpAlert"/>) to consumers.
/// </summary>
public interface IAlertSink
{
    /// <summary>Hand the alert to whoever is allowed to show it.</summary>
    void Deliver(RpAlert alert);
}

/// <summary>
/// Tray relaunch in a user's session under that user's identity.
/// </summary>
public interface ISessionTrayLauncher
{
    /// <summary>Relaunch the installed tray in the given session under the named user.</summary>
    TrayRelaunchOutcome LaunchTray(int sessionId, string expectedUserSid);
}

/// <summary>Outcome of a tray-relaunch attempt.</summary>
public enum TrayRelaunchOutcome
{
    /// <summary>A tray was started in the session.</summary>
    Launched,
    /// <summary>The session is no longer attached.</summary>
    SessionGone,
    /// <summary>The session's user is no longer the expected user.</summary>
    UserChanged,
    /// <summary>The session's token is elevated.</summary>
    Elevated,
    /// <summary>The installed tray executable could not be found.</summary>
    TrayMissing,
    /// <summary>The launch failed.</summary>
    Failed,
    /// <summary>Not supported on this host.</summary>
    NotSupported,
}
