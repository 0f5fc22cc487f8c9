/*
 * String constants that label each purge outcome in the log: one for success, one for nothing to
 * do, five refusals and one incomplete. Being const, their values are compiled into callers.
 */
namespace Lanmedor.Service.Windows.Purge;

/// <summary>
/// The log codes the purge reports its verdicts by.
/// </summary>
public static class PurgeLogCode
{
    public const string Done = "purge_done";
    public const string Nothing = "purge_nothing";
    public const string RefusedCustody = "purge_refused_custody";
    public const string RefusedInboundUnacknowledged = "purge_refused_inbound_unacknowledged";
    public const string RefusedStatusUnwritten = "purge_refused_status_unwritten";
    public const string RefusedUnreadable = "purge_refused_unreadable";
    public const string RefusedReparsePoint = "purge_refused_reparse_point";
    public const string Incomplete = "purge_incomplete";
}
