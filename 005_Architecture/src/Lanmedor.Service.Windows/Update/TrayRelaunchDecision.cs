using Lanmedor.Engine;

namespace Lanmedor.Service.Windows.Update;

/// <summary>
/// The rules of a tray relaunch that do not touch the system: which session states have a user
/// logged on, and when a session's token must not be used for the tray.
/// </summary>
public static class TrayRelaunchDecision
{
    // WTS_CONNECTSTATE_CLASS values that have a user logged on at the session.
    private const int WtsActive = 0;
    /// <summary>
    /// Excluded states: connected (1) and connect-query (2), which have no logon yet, and idle,
    /// listen, reset, down and init (5 and up).
    /// </summary>
    private const int WtsShadow = 3;
    private const int WtsDisconnected = 4;

    /// <summary>
    /// Whether a user is logged on at a session in this <c>WTS_CONNECTSTATE_CLASS</c> state:
    /// active, shadowed, or disconnected with the logon still standing.
    /// </summary>
    public static bool IsLoggedOn(int connectState) => connectState is WtsActive or WtsShadow or WtsDisconnected;

    /// <summary>
    /// The outcome that refuses the launch, or <see langword="null"/> when the tray may start under
    /// the session's token.
    /// </summary>
    /// <param name="hasToken">Whether the session has a user token at all.</param>
    /// <param name="tokenUserSid">The token's user SID, or null when it could not be read.</param>
    /// <param name="elevatedOrUnknown">Whether the token is elevated, or its elevation unreadable.</param>
    /// <param name="expectedUserSid">The user whose tray was running before.</param>
    public static TrayRelaunchOutcome? Refusal(bool hasToken, string? tokenUserSid, bool elevatedOrUnknown, string expectedUserSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedUserSid);

        // The order fixes the outcome. An elevated token of a different user reports UserChanged,
        // not Elevated.
        if (!hasToken)
        {
            return TrayRelaunchOutcome.SessionGone;
        }

        // A session id that now belongs to someone else, or a token whose user cannot be read,
        // never gets the previous user's tray.
        if (tokenUserSid is null || !string.Equals(tokenUserSid, expectedUserSid, StringComparison.OrdinalIgnoreCase))
        {
            return TrayRelaunchOutcome.UserChanged;
        }

        // null, meaning "launch", is only returned when every check has passed.
        return elevatedOrUnknown ? TrayRelaunchOutcome.Elevated : null;
    }
}
