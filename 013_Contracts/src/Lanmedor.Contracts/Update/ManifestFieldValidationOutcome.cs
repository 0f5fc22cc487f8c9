namespace Lanmedor.Contracts.Update;

/// <summary>
/// Result of the data-response manifest's per-field validation
/// (architecture-update.md, SS. Manifest fields).
/// Wire failures stay dataOutcome="failed" plus failureReason (NameFail, SigFail, Unsigned,
/// ServerRevoked, ClientRevoked, NoAuthorizationRecord); these per-field constraints surface
/// instead as <see cref="Invalid"/> with a detail naming the offending field.
/// </summary>
public enum ManifestFieldValidationOutcome
{
    /// <summary>Every notes constraint holds (null, or at most 512 KiB of UTF-8).</summary>
    Accepted,

    /// <summary>notes exceeds the 512 KiB UTF-8 cap.</summary>
    Invalid,
}
