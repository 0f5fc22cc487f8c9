using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanmedor.Ipc;

namespace Lanmedor.Service.Windows.Ipc;

/// <summary>
/// The Windows service lifetime that also takes the service control manager's session-change
/// notifications: a logoff or a disconnect ends the session for the IPC layer, which drops the
/// pending grants held for it.
/// </summary>
/// <remarks>
/// It stays a <see cref="ServiceBase"/>, so the exit code recorded on the service is the one the
/// service control manager reports.
/// </remarks>
public sealed class SessionAwareServiceLifetime : WindowsServiceLifetime
{
    private readonly SessionEventSource _sessions;

    public SessionAwareServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        SessionEventSource sessions)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        // Without this flag the service control manager delivers no session changes, and
        // OnSessionChange is never called.
        CanHandleSessionChangeEvent = true;
    }

    /// <inheritdoc />
    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        // Only logoff and either kind of disconnect end a session; logon, lock, unlock and
        // reconnect do not.
        if (changeDescription.Reason is SessionChangeReason.SessionLogoff
            or SessionChangeReason.ConsoleDisconnect
            or SessionChangeReason.RemoteDisconnect)
        {
            _sessions.RaiseSessionEnded(changeDescription.SessionId);
        }

        // The session end is raised before the base handling runs.
        base.OnSessionChange(changeDescription);
    }
}
