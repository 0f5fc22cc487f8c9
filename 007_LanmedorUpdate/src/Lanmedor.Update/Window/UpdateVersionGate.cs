/*
 * Classifies a candidate version against the running version and the minimum supported version.
 * The checks run in order, so a downgrade or an equal version is reported before the minimum is
 * considered.
 */
using Lanmedor.Contracts.Update;

namespace Lanmedor.Update.Window;

// Knob: update-distribution 03 — targetVersion >= currentVersion && >= minSupportedVersion.

/// <summary>Version eligibility after trust gates pass.</summary>
public static class UpdateVersionGate
{
    public static VersionGateOutcome Evaluate(
        RpProductVersion currentVersion,
        RpProductVersion candidateVersion,
        RpProductVersion minSupportedVersion)
    {
        if (candidateVersion < currentVersion)
            return VersionGateOutcome.Downgrade;
        if (candidateVersion == currentVersion)
            return VersionGateOutcome.Equal;
        if (currentVersion < minSupportedVersion)
            return VersionGateOutcome.BelowMinSupported;
        return VersionGateOutcome.Eligible;
    }
}
