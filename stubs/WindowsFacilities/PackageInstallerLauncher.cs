// Stand-in for the installer launch (Lanmedor.Service.Windows MsiexecInstallerLauncher, which runs
// msiexec /i on the staged .msi) on a machine without Windows Installer: the same refusals, and
// the install itself is recorded as a JSON record in the file the run names, with the package's
// version and path.
using System.Text.Json;
using Lanmedor.Contracts.Update;
using Lanmedor.Update.Abstractions;

namespace WindowsFacilities;

/// <summary>"Installs" a stand-in package from the staging folder by writing the install record.</summary>
public sealed class PackageInstallerLauncher : IInstallerLauncher
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _stagingDirectory;
    private readonly string _recordPath;
    private readonly TimeProvider _time;

    /// <param name="stagingDirectory">The only folder a package is installed from.</param>
    /// <param name="recordPath">The file each install is recorded in (the last one stays).</param>
    public PackageInstallerLauncher(string stagingDirectory, string recordPath, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordPath);
        _stagingDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingDirectory));
        _recordPath = Path.GetFullPath(recordPath);
        _time = time ?? TimeProvider.System;
    }

    /// <remarks>Refused, as msiexec's launch is, for anything but an existing .msi directly in the
    /// staging folder.</remarks>
    public InstallerLaunchResult Launch(string stagedFilePath, RpProductVersion version)
    {
        if (string.IsNullOrEmpty(stagedFilePath) || !Path.IsPathFullyQualified(stagedFilePath))
        {
            return InstallerLaunchResult.Refused;
        }

        var full = Path.GetFullPath(stagedFilePath);
        if (!string.Equals(Path.GetDirectoryName(full), _stagingDirectory, StringComparison.Ordinal)
            || !string.Equals(Path.GetExtension(full), ".msi", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full))
        {
            return InstallerLaunchResult.Refused;
        }

        try
        {
            var record = new InstallRecord(version.ToString(), full, _time.GetUtcNow());
            Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
            var temporary = _recordPath + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(record, Json));
            File.Move(temporary, _recordPath, overwrite: true);
            return InstallerLaunchResult.Launched;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return InstallerLaunchResult.Refused;
        }
    }

    /// <summary>One install: the package's version, its path, and when.</summary>
    public sealed record InstallRecord(string Version, string Package, DateTimeOffset InstalledAtUtc);
}
