namespace Lanmedor.Service.Windows.Purge;

/// <summary>
/// The outcome of a purge; each refusal names the check that failed.
/// </summary>
public enum PurgeVerdict
{
    /// <summary>
    /// Each member has a PurgeLogCode constant of matching name.
    /// </summary>
    Purged,
    NothingToPurge,
    RefusedCustody,
    RefusedInboundUnacknowledged,
    RefusedStatusUnwritten,
    RefusedUnreadable,
    RefusedReparsePoint,
    Incomplete,
}
