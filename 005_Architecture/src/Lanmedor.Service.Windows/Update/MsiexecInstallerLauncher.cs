using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Lanmedor.Contracts.Update;
using Lanmedor.Engine;
using Lanmedor.Update.Abstractions;

namespace Lanmedor.Service.Windows.Update;

/// <summary>
/// Runs msiexec against the staged file, silently (P19.6). Always the full path, always the
/// argument array, never a shell string. <c>/l*v</c> writes an install log under the logs
/// directory so a failed install is diagnosable after the service exits.
/// </summary>
public sealed partial class MsiexecInstallerLauncher : IInstallerLauncher
{
    private readonly string _stagingDirectory;
    private readonly string _logsDirectory;
    private readonly ILogger<MsiexecInstallerLauncher> _logger;

    public MsiexecInstallerLauncher(DataRootLayout layout, ILogger<MsiexecInstallerLauncher> logger)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(logger);
        // Trimmed of its trailing separator so it can equal Path.GetDirectoryName, which never
        // ends in one. For example, "D:\data\staging\" is stored as "D:\data\staging".
        _stagingDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(layout.UpdateStagingDirectory));
        _logsDirectory = layout.LogsDirectory;
        _logger = logger;
    }

    /// <summary>The msiexec path. Never resolved off PATH.</summary>
    public static string MsiexecPath => Path.Join(Environment.SystemDirectory, "msiexec.exe");

    public InstallerLaunchResult Launch(string stagedFilePath, RpProductVersion version)
    {
        // A null start info means the path was refused, which is logged under a different code
        // from a failed process start.
        ProcessStartInfo? startInfo = BuildStartInfo(stagedFilePath, version);
        if (startInfo is null)
        {
            LogRefused("update_launch_path_refused");
            return InstallerLaunchResult.Refused;
        }

        try
        {
            // The installer is started and left running; the process handle is released at once.
            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                LogRefused("update_launch_failed");
                return InstallerLaunchResult.Refused;
            }

            LogLaunched(version.Major, version.Minor, version.Build);
            return InstallerLaunchResult.Launched;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            LogRefused("update_launch_failed");
            return InstallerLaunchResult.Refused;
        }
    }

    /// <summary>
    /// The exact argument vector: <c>/qn</c> with <c>/norestart</c> and a per-version log file,
    /// against a .msi in the staging directory.
    /// </summary>
    public ProcessStartInfo? BuildStartInfo(string stagedFilePath, RpProductVersion version)
    {
        // A relative path is refused before resolution, so the current directory can never decide
        // which file runs.
        if (string.IsNullOrEmpty(stagedFilePath) || !Path.IsPathFullyQualified(stagedFilePath))
        {
            return null;
        }

        // Resolving collapses ".." segments, so "staging\..\x.msi" is compared by its real parent
        // and refused.
        string full = Path.GetFullPath(stagedFilePath);

        // Refuse anything that is not an existing .msi sitting directly in the staging directory,
        // so a corrupted manifest cannot turn this into a generic exe runner.
        if (!string.Equals(Path.GetDirectoryName(full), _stagingDirectory, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(full), ".msi", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full))
        {
            return null;
        }

        // UseShellExecute must stay false for ArgumentList to be honoured and for the full
        // executable path to be used as given.
        ProcessStartInfo info = new(MsiexecPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.SystemDirectory,
        };

        // Each element goes to msiexec as its own argument, so a path with spaces stays one token.
        string[] arguments =
        [
            "/i", full,
            "/qn",
            "/norestart",
            "/l*v", Path.Join(_logsDirectory, $"msiexec-{version}.log"),
        ];
        foreach (string argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        return info;
    }

    [LoggerMessage(EventId = 14111, Level = LogLevel.Warning,
        Message = "Installer launch refused: {Code}")]
    private partial void LogRefused(string code);

    [LoggerMessage(EventId = 14112, Level = LogLevel.Information,
        Message = "Installer launched for version {Major}.{Minor}.{Build}")]
    private partial void LogLaunched(int major, int minor, int build);
}
