/*
 * Declares how a staged installer file is launched, with the launch either going ahead or refused,
 * and how its product version and update channel are read, each possibly null.
 */
using Lanmedor.Contracts.Update;

namespace Lanmedor.Update.Abstractions;

public enum InstallerLaunchResult
{
    Launched,
    Refused,
}

public interface IInstallerLauncher
{
    InstallerLaunchResult Launch(string stagedFilePath, RpProductVersion version);
}

public interface IInstallerVersionReader
{
    RpProductVersion? ReadProductVersion(string stagedFilePath);

    string? ReadUpdateChannel(string stagedFilePath);
}
