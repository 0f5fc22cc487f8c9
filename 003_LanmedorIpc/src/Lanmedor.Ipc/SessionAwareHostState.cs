using System.Runtime.Versioning;

namespace Lanmedor.Ipc;

/// <summary>
/// The host SKU trait ADR-0022 §6.4 needs before connection establishment: does the target SKU admit more than
/// one interactive session? Provided at host level, never as a mutable global.
/// </summary>
public interface IHostSessionModel
{
    /// <summary>True only on a host SKU that admits more than one interactive session.</summary>
    bool IsMultiSession { get; }
}

/// <summary>Single-session host model — non-Windows hosts and the Windows client/desktop SKU.</summary>
public sealed class SingleUserHostSessionModel : IHostSessionModel
{
    /// <summary>The shared single-session model instance.</summary>
    public static readonly SingleUserHostSessionModel Instance = new();

    /// <inheritdoc />
    public bool IsMultiSession => false;
}

/// <summary>The <c>VER_SUITE_TERMINAL</c> / <c>VER_SUITE_SINGLEUSERTS</c> bits of the product suite mask.</summary>
public static class MultiSessionSuite
{
    /// <summary><c>VER_SUITE_TERMINAL</c> — Terminal Services installed (server-class multi-session SKUs).</summary>
    public const ushort VerSuiteTerminal = 0x00000010;

    /// <summary><c>VER_SUITE_SINGLEUSERTS</c> — client SKU despite the Terminal Services bit being set.</summary>
    public const ushort VerSuiteSingleUserTs = 0x00000100;

    /// <summary>
    /// The multi-session classification: Terminal-services bit set AND the single-user bit clear. Only THIS SKU
    /// trait unlocks dispatch rights, so a misread mask errs toward console-only behavior.
    /// </summary>
    public static bool IsMultiSession(ushort suiteMask) =>
        (suiteMask & VerSuiteTerminal) != 0 && (suiteMask & VerSuiteSingleUserTs) == 0;
}

/// <summary>
/// Session-end signal source for the bounded disconnected-session grant bookkeeping (spec §6.3a). A session
/// ending clears its own pending grants — disconnect must never be a dispatch loophole.
/// </summary>
public interface ISessionEvents
{
    /// <summary>Raised with the ended session's id (logoff, or a disconnect a reconnect-capable host cannot undo).</summary>
    event EventHandler<int> SessionEnded;
}

/// <summary>
/// The session-event seam with no source: it never raises <see cref="SessionEnded"/> and ignores
/// subscriptions.
/// </summary>
public sealed class NoSessionEvents : ISessionEvents
{
    /// <summary>The singleton no-source instance.</summary>
    public static readonly NoSessionEvents Instance = new();

    /// <inheritdoc />
    public event EventHandler<int> SessionEnded
    {
        add { }
        remove { }
    }
}

/// <summary>
/// An explicit session-event source, raised by its owner through <see cref="RaiseSessionEnded"/>.
/// </summary>
public sealed class SessionEventSource : ISessionEvents
{
    /// <inheritdoc />
    public event EventHandler<int>? SessionEnded;

    /// <summary>Raises <see cref="SessionEnded"/> for a session.</summary>
    public void RaiseSessionEnded(int sessionId) => SessionEnded?.Invoke(this, sessionId);
}
