namespace Lanmedor.Update.Install;

public enum StagingOutcome
{
    Staged,
    NotServed,
    Withdrawn,
    SizeMismatch,
    HashMismatch,
    DownloadFailed,
}

public enum InstallDecision
{
    NothingStaged,
    Postponed,
    OutsideWindow,
    Untrusted,
    VersionMismatch,
    LaunchRefused,
    Launched,
}

public enum UpdateCycleOutcome
{
    Disabled,
    NothingAvailable,
    ManifestInvalid,
    ManifestSignatureInvalid,
    VersionGated,
    StagingFailed,
    Staged,
}
