namespace Lanmedor.Tray.Core.Services;

/// What showed that the service answering is newer than this tray: a refused protocol version, or
/// members this tray does not know.
public enum NewerServiceEvidence
{
    VersionRefusal,
    UnknownMembers,
}

/// The service's state as the tray shows it.
public enum ServiceStatusKind
{
    Connecting,
    Running,
    Degraded,
    Unreachable,
}

/// The tone of a toast or status line.
public enum StatusTone
{
    Neutral,
    Ok,
    Warning,
    Error,
}
