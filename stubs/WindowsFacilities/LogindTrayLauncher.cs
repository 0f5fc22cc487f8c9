// Stand-in for the session tray launcher (Lanmedor.Service.Windows SessionTrayLauncher, which starts
// the tray in a user's Windows session under that session's token) on a machine without Windows
// sessions: a session is a logind session, read from its record file (UID=, STATE=), and the launch
// is appended to a record file as the session, the user's SID and the command line the tray would
// run, since the tray itself does not run here.
using System.Globalization;
using System.Text.Json;
using Lanmedor.Core;
using Lanmedor.Engine;

namespace WindowsFacilities;

/// <summary>Relaunches the tray in a logind session by recording the launch.</summary>
public sealed class LogindTrayLauncher : ISessionTrayLauncher
{
    /// <summary>Where logind keeps one record file per session, named by its id.</summary>
    public const string SessionsDirectory = "/run/systemd/sessions";

    private readonly string _trayPath;
    private readonly string _sessionsDirectory;
    private readonly string _recordPath;
    private readonly LocalAccountsFile _accounts;
    private readonly TimeProvider _time;

    /// <param name="trayPath">The installed tray executable.</param>
    /// <param name="sessionsDirectory">The folder of session record files.</param>
    /// <param name="recordPath">The file each launch is appended to.</param>
    /// <param name="accounts">The accounts that give a session user's SID.</param>
    public LogindTrayLauncher(string trayPath, string sessionsDirectory, string recordPath, LocalAccountsFile accounts, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trayPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionsDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordPath);
        _trayPath = Path.GetFullPath(trayPath);
        _sessionsDirectory = sessionsDirectory;
        _recordPath = Path.GetFullPath(recordPath);
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
        _time = time ?? TimeProvider.System;
    }

    /// <remarks>As on Windows: a session with nobody logged on is gone, another user's session or
    /// an unreadable user is a changed user, and root's session is an elevated one.</remarks>
    public TrayRelaunchOutcome LaunchTray(int sessionId, string expectedUserSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedUserSid);
        var session = Path.Join(_sessionsDirectory, sessionId.ToString(CultureInfo.InvariantCulture));
        if (sessionId < 1 || !File.Exists(session))
        {
            return TrayRelaunchOutcome.SessionGone;
        }

        try
        {
            var fields = File.ReadLines(session).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last()[1], StringComparer.Ordinal);
            if (fields.GetValueOrDefault("STATE") is not ("active" or "online"))
            {
                return TrayRelaunchOutcome.SessionGone;
            }

            if (!long.TryParse(fields.GetValueOrDefault("UID"), NumberStyles.None, CultureInfo.InvariantCulture, out var uid)
                || !string.Equals(_accounts.SidOfUid(uid), expectedUserSid, StringComparison.OrdinalIgnoreCase))
            {
                return TrayRelaunchOutcome.UserChanged;
            }

            if (uid == 0)
            {
                return TrayRelaunchOutcome.Elevated;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
            File.AppendAllText(_recordPath, JsonSerializer.Serialize(new
            {
                sessionId,
                userSid = expectedUserSid,
                commandLine = MachineAutostartValue.For(_trayPath),
                atUtc = _time.GetUtcNow(),
            }) + "\n");
            return TrayRelaunchOutcome.Launched;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or LocalAccountsException)
        {
            return TrayRelaunchOutcome.Failed;
        }
    }
}
