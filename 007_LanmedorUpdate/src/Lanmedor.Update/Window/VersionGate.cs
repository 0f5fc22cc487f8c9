/*
 * Lists how a candidate version compares to the installed and minimum versions.
 */
namespace Lanmedor.Update.Window;

public enum VersionGateOutcome
{
    Eligible,
    Downgrade,
    Equal,
    BelowMinSupported,
}
