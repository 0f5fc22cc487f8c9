/*
 * Lists the possible results of staging a downloaded update package.
 */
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
