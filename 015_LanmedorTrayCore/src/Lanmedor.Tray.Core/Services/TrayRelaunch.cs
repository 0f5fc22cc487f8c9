using System.ComponentModel;
using System.Diagnostics;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// Turns the UI host's exit (Lanmedor.Resident.Agent.RelaunchableTrayExitCode) into a finished start,
/// or forgets it (Rule 4). It never talks to the service again.
/// </summary>
public static class TrayRelaunch
{
    /// <summary>See Lanmedor.Resident.Agent.RelaunchableTrayExitCode.</summary>
    public const int ExitCode = 75;

    /// <summary>
    /// Any exit other than <see cref="ExitCode"/> is returned unchanged. An exit-75 is the graceful
    /// shutdown every host uses to replace this process (refreshed binary), not a crash: it yields
    /// 0 once the replacement started and 1 when it could not be started.
    /// </summary>
    /// <param name="guard">
    /// The single-tray claim. It is the other half of the one-relaunch marker: the helper starts
    /// the replacement still holding its claim, so disposing it here is what lets exactly one new
    /// tray through instead of two close ones racing on the marker.
    /// </param>
    public static int Finish(
        int runExitCode,
        IDisposable? guard,
        ITrayProcessStarter starter,
        string? exePath,
        IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(starter);
        ArgumentNullException.ThrowIfNull(arguments);
        // The claim is released before the exit code is checked, so every path lets it go. It is
        // also released before the replacement starts, or the new tray would see this one still
        // running.
        guard?.Dispose();
        if (runExitCode != ExitCode)
        {
            return runExitCode;
        }
        if (string.IsNullOrWhiteSpace(exePath))
        {
            // The event-log line is the signal that the restart was skipped.
            Trace.TraceWarning("Resident Agent tray: relaunch skipped, the process path is unknown");
            // An unknown path returns 1, the same as a failed start, so callers need not tell the
            // two apart.
            return 1;
        }
        try
        {
            // The arguments are copied into a fresh list before handing them to the starter.
            starter.Start(exePath, [.. arguments]);
            return 0;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            // The command was already served by the graceful close; only the restart itself
            // failed, so only the exception type is recorded.
            Trace.TraceError("Resident Agent tray: relaunch failed with {0}", ex.GetType().Name);
            // Only these four exception types become 1; any other exception propagates to the
            // caller.
            return 1;
        }
    }
}
