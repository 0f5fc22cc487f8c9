using System.ComponentModel;
using System.Diagnostics;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Ipc;

namespace Lanmedor.Tray;

/// <summary>
/// Runs the administrator bootstrap helper — the installed service executable with
/// <c>--admin-bootstrap &lt;mode&gt;</c> — through one UAC prompt and completes with its exit code.
/// The executable is the one the service-control manager records, and only when it is the
/// installed one; declining the prompt, or no installed service, gives no exit code.
/// </summary>
internal sealed class ElevatedHelperLauncher(WindowsPipeServerVerifier installation) : IElevatedHelperLauncher
{
    /// <summary>ERROR_CANCELLED: the user declined the UAC prompt.</summary>
    private const int ErrorCancelled = 1223;

    public async Task<int?> RunAsync(string modeArgument, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modeArgument);
        // No installed service gives null, the same result as a declined prompt.
        if (installation.InstalledServicePath() is not { } helper)
        {
            return null;
        }

        // Shell execute is required for the "runas" verb to raise the UAC prompt, and it rules out
        // ArgumentList. The mode is therefore appended unquoted and must be a single token.
        var start = new ProcessStartInfo(helper)
        {
            Arguments = AdminBootstrapProtocol.Verb + " " + modeArgument,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using Process? process = Process.Start(start);
            if (process is null)
            {
                return null;
            }

            // Resumes on the caller's context. Cancelling stops only the wait, and the helper
            // keeps running.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(true);
            return process.ExitCode;
        }
        catch (Win32Exception declined) when (declined.NativeErrorCode == ErrorCancelled)
        {
            return null;
        }
    }
}
