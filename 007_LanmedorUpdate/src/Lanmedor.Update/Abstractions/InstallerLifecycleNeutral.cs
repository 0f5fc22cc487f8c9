/*
 * Fallback implementations of the installer interfaces, each reachable only through its static
 * Instance because its constructor is private.
 */
using Lanmedor.Contracts.Update;

namespace Lanmedor.Update.Abstractions;

// Fail-closed default: a launch is always refused.
public sealed class NeutralInstallerLauncher : IInstallerLauncher
{
    private NeutralInstallerLauncher()
    {
    }

    public static readonly NeutralInstallerLauncher Instance = new NeutralInstallerLauncher();

    public InstallerLaunchResult Launch(string stagedFilePath, RpProductVersion version) =>
        InstallerLaunchResult.Refused;
}

/// <summary>
/// Reports no product version and no update channel for any path, so callers get null for both.
/// </summary>
public sealed class NeutralInstallerVersionReader : IInstallerVersionReader
{
    private NeutralInstallerVersionReader()
    {
    }

    public static readonly NeutralInstallerVersionReader Instance = new NeutralInstallerVersionReader();

    public RpProductVersion? ReadProductVersion(string stagedFilePath) => null;

    public string? ReadUpdateChannel(string stagedFilePath) => null;
}
