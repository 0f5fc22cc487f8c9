using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Lanmedor.Engine;
using Lanmedor.Service.Windows.Native;

namespace Lanmedor.Service.Windows.Update;

/// <summary>
/// Real <see cref="ISessionTrayLauncher"/>: runs the tray inside one interactive console session,
/// as that session's own token, so the child sees the user's desktop instead of the service's
/// non-interactive <c>SYSTEM</c> context.
/// </summary>
public sealed partial class SessionTrayLauncher : ISessionTrayLauncher
{
    public const string TrayExeName = "WELVIVEL.ResidentAgent.Tray.exe";
    public const string TrayFolderName = "Tray";
    public const string AutostartArgument = "--autostart";

    /// <summary>
    /// Target desktop, spelled for <c>STARTUPINFO.lpDesktop</c>: window station, backslash, desktop.
    /// An empty value would fall back to whatever desktop the creating process happens to have,
    /// which is exactly the detail being controlled here.
    /// </summary>
    public const string Desktop = @"winsta0\default";

    // ERROR_NO_TOKEN: WTSQueryUserToken found no primary token for the session - nobody is logged
    // on at it, which is the documented no-login case rather than a fault.
    private const int ErrorNoToken = 1008;
    // ERROR_FILE_NOT_FOUND: the session has no user logon process - the no-login case.
    private const int ErrorFileNotFound = 2;
    // ERROR_INVALID_PARAMETER: the session cannot carry a user token.
    private const int ErrorInvalidParameter = 87;

    // WTS_INFO_CLASS.WTSConnectState.
    private const int WtsConnectStateClass = 8;

    private readonly string _trayPath;
    private readonly ILogger<SessionTrayLauncher> _logger;

    public SessionTrayLauncher(string trayPath, ILogger<SessionTrayLauncher> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trayPath);
        if (!Path.IsPathFullyQualified(trayPath))
        {
            throw new ArgumentException("The tray path must be fully qualified.", nameof(trayPath));
        }
        _trayPath = Path.GetFullPath(trayPath);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The tray sits in its own folder next to the service's install folder.
    /// </summary>
    public static string InstalledTrayPath(string serviceDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceDirectory);
        // For example, "C:\App\Service\" becomes "C:\App\Tray\WELVIVEL.ResidentAgent.Tray.exe".
        return Path.GetFullPath(Path.Join(Path.TrimEndingDirectorySeparator(serviceDirectory), "..", TrayFolderName, TrayExeName));
    }

    /// <summary>The command line the session-bound instance must run under.</summary>
    public static string CommandLine(string trayPath) => $"\"{trayPath}\" {AutostartArgument}";

    /// <inheritdoc />
    public TrayRelaunchOutcome LaunchTray(int sessionId, string expectedUserSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedUserSid);
        // Ids below 1, including the services' session 0, never get a tray.
        if (sessionId < 1)
        {
            return TrayRelaunchOutcome.SessionGone;
        }
        if (!File.Exists(_trayPath))
        {
            return TrayRelaunchOutcome.TrayMissing;
        }

        // Only a logged-on session gets a tray.
        if (!TryReadConnectState((uint)sessionId, out var connectState) ||
            !TrayRelaunchDecision.IsLoggedOn(connectState))
        {
            return TrayRelaunchOutcome.SessionGone;
        }

        // The token is only requested once the connect state shows a logon.
        if (!TrayLaunchNative.WTSQueryUserToken((uint)sessionId, out var userTokenHandle))
        {
            var error = Marshal.GetLastPInvokeError();
            if (error == ErrorFileNotFound || error == ErrorInvalidParameter ||
                error == ErrorNoToken) // no token for one reason or another
            {
                // Nobody is logged on at this session: never an error to page on.
                return TrayRelaunchOutcome.SessionGone;
            }
            LogWin32Failure(nameof(TrayLaunchNative.WTSQueryUserToken), error);
            return TrayRelaunchOutcome.Failed;
        }

        // Wrapped so that the token handle is closed on every return below.
        using var userToken = new SafeAccessTokenHandle(userTokenHandle);
        // The token was obtained above, so hasToken is always true here.
        if (TrayRelaunchDecision.Refusal(
                true, TokenUserSid(userToken), IsElevatedOrUnknown(userToken), expectedUserSid) is { } refusal)
        {
            // A reused session id can hold a different user's token, and an elevated or unreadable
            // token is not used; the decision says which outcome to report.
            return refusal;
        }
        return Start(userToken);
    }

    private TrayRelaunchOutcome Start(SafeAccessTokenHandle token)
    {
        // inherit: false builds the block from the user's profile alone, with none of the
        // service's own variables.
        if (!TrayLaunchNative.CreateEnvironmentBlock(out var environment, token, inherit: false))
        {
            LogWin32Failure(nameof(TrayLaunchNative.CreateEnvironmentBlock), Marshal.GetLastPInvokeError());
            return TrayRelaunchOutcome.Failed;
        }

        // CreateProcessAsUser may write into its command-line buffer, so it gets a writable native
        // copy rather than a managed string. Both buffers must outlive the call and are freed in
        // the finally block.
        var commandLine = Marshal.StringToHGlobalUni(CommandLine(_trayPath));
        var desktop = Marshal.StringToHGlobalUni(Desktop);
        try
        {
            var startupInfo = new TrayLaunchNative.StartupInfo
            {
                Size = (uint)Marshal.SizeOf<TrayLaunchNative.StartupInfo>(),
                Desktop = desktop,
            };
            // Handle inheritance is off so that no service handle reaches the tray. The Unicode
            // flag matches the block that CreateEnvironmentBlock produced.
            if (!TrayLaunchNative.CreateProcessAsUser(
                    token,
                    _trayPath,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    TrayLaunchNative.CreateUnicodeEnvironment,
                    environment,
                    Path.GetDirectoryName(_trayPath) ?? _trayPath,
                    ref startupInfo,
                    out var process))
            {
                LogWin32Failure(nameof(TrayLaunchNative.CreateProcessAsUser), Marshal.GetLastPInvokeError());
                return TrayRelaunchOutcome.Failed;
            }

            // The tray is deliberately left running; only its handles are closed here.
            using (new SafeProcessHandle(process.Process, ownsHandle: true))
            using (new SafeWaitHandle(process.Thread, ownsHandle: true))
            {
                return TrayRelaunchOutcome.Launched;
            }
        }
        finally
        {
            // These frees run on every return once the strings are allocated, including a failed
            // CreateProcessAsUser.
            Marshal.FreeHGlobal(desktop);
            Marshal.FreeHGlobal(commandLine);
            TrayLaunchNative.DestroyEnvironmentBlock(environment);
        }
    }

    /// <summary>
    /// Reads the session's connect state on the current server; a reply shorter than the state
    /// field counts as unreadable.
    /// </summary>
    private static bool TryReadConnectState(uint sessionId, out int state)
    {
        // -1 is not a connect state, so IsLoggedOn rejects it if it is ever read.
        state = -1;
        if (!WtsApi32.WTSQuerySessionInformation(
                IntPtr.Zero, sessionId, WtsConnectStateClass, out var buffer, out var bytesReturned))
        {
            return false;
        }
        try
        {
            // 4 bytes hold the single Int32 state value.
            if (bytesReturned < 4)
            {
                return false;
            }
            state = Marshal.ReadInt32(buffer);
            return true;
        }
        finally
        {
            // Memory returned by WTS is freed only through WTSFreeMemory, and only after a
            // successful query.
            WtsApi32.WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// The SID of the token's user, or <c>null</c> when the token cannot be read.
    /// </summary>
    private static string? TokenUserSid(SafeAccessTokenHandle token)
    {
        try
        {
            // The raw handle stays owned by the caller's SafeAccessTokenHandle, which is alive for
            // the duration of this call.
            using var identity = new WindowsIdentity(token.DangerousGetHandle());
            // A token with no user gives null, which the decision treats as a changed user.
            return identity.User?.Value;
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Elevation = <c>TOKEN_ELEVATION.TokenIsElevated != 0</c>. A token whose elevation cannot be
    /// read counts as elevated.
    /// </summary>
    private static bool IsElevatedOrUnknown(SafeAccessTokenHandle token)
    {
        // 4 bytes fit TOKEN_ELEVATION's single DWORD.
        var buffer = Marshal.AllocHGlobal(4);
        try
        {
            if (!Advapi32.GetTokenInformation(token, Advapi32.TokenElevation, buffer, 4, out _))
            {
                // A failed read answers true, so a token of unknown elevation is refused.
                return true;
            }
            return Marshal.ReadInt32(buffer) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [LoggerMessage(
        EventId = 14301,
        Level = LogLevel.Warning,
        Message = "Tray relaunch: {Call} failed with Win32 error {Error}")]
    private partial void LogWin32Failure(string call, int error);
}
