using System.Diagnostics;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// <see cref="ProcessStartInfo.ArgumentList"/> values are quoted individually by the OS rules.
///
/// The helper must never wait on the relaunched tray: it already reported Accepted to the refresh
/// button, and holding its single-instance handle until the graceful shutdown name is released
/// would make the new tray observe this one as already running. Ownership of the child handle is
/// therefore transferred to the child (closing ours leaves the process running) and nothing ever
/// waits on it.
/// </summary>
public sealed class ProcessTrayStarter : ITrayProcessStarter
{
    private ProcessTrayStarter()
    {
    }

    /// <summary>Shared instance; the class carries no state.</summary>
    public static ProcessTrayStarter Instance { get; } = new();

    /// <inheritdoc/>
    public void Start(string exePath, IReadOnlyList<string> arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exePath);
        ArgumentNullException.ThrowIfNull(arguments);
        // ArgumentList is only honoured without shell execute, so each argument reaches the child
        // exactly as listed, with no shell parsing.
        var startInfo = new ProcessStartInfo(exePath) { UseShellExecute = false };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        // Disposing the Process object closes only this handle. The child keeps running, and a
        // null return from Process.Start is fine under using.
        using var _ = Process.Start(startInfo);
        // No wait, no kill: a refused or slow tray must not keep this helper — and therefore the
        // resident process's single-instance name — alive.
    }
}
