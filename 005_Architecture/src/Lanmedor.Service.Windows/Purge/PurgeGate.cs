using Lanmedor.Core;

namespace Lanmedor.Service.Windows.Purge;

/// <summary>
/// The custody offered against a purge: what the store holds, as ordinary
/// row data.
/// </summary>
/// <remarks>
/// <para>
/// Counted, not judged: unsent outbound items, unresolved quarantine
/// entries and resident quarantine files make up
/// <see cref="HoldsInvoices"/>; inbound acknowledgements and owed releases
/// make up <see cref="OwesInboundAck"/>.
/// </para>
/// </remarks>
public sealed record PurgeCustody(
    int UnsentOutbound,
    int UnresolvedQuarantine,
    int QuarantineFiles,
    int InboundAwaitingAck = 0,
    int ReleasesOwed = 0,
    int StatusFilesOwed = 0)
{
    /// <summary>
    /// Whether any unsent, quarantined or quarantine-file custody is held.
    /// </summary>
    public bool HoldsInvoices => UnsentOutbound != 0 || UnresolvedQuarantine != 0 || QuarantineFiles != 0;

    /// <summary>
    /// The inbound-ack reading as one flag, for any caller that asks the
    /// count rather than the predicate.
    /// </summary>
    public bool OwesInboundAck => InboundAwaitingAck != 0 || ReleasesOwed != 0;

    /// <summary>Whether there is no custody at all — the 0-obligation judge in one place.</summary>
    public bool IsEmpty => !HoldsInvoices && !OwesInboundAck && StatusFilesOwed == 0;
}

/// <summary>
/// The service's result: the verdict plus whatever custody the refusal
/// rides on, so the client renders disposition context rather than a bare
/// code.
/// </summary>
public sealed record PurgeResult(
    PurgeVerdict Verdict,
    string? Code,
    PurgeCustody? Custody,
    int NotDeleted,
    string? Detail)
{
    /// <summary>Whether this is a structured refusal rather than a purge.</summary>
    public bool IsRefusal => Verdict is
        PurgeVerdict.RefusedCustody
        or PurgeVerdict.RefusedInboundUnacknowledged
        or PurgeVerdict.RefusedStatusUnwritten
        or PurgeVerdict.RefusedUnreadable
        or PurgeVerdict.RefusedReparsePoint;
}
