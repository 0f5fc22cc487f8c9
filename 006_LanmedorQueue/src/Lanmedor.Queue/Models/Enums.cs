namespace Lanmedor.Queue.Model;

/// <summary>
/// Lifecycle of an outbound claim (<c>outbound-item</c> <c>status</c>).
/// </summary>
public enum OutboundItemStatus
{
    /// <summary>Claim assigned by the adapter; no submission started.</summary>
    Claimed,

    /// <summary>Exactly-one mutating action leased to the submission worker.</summary>
    Submitting,

    /// <summary>The platform accepted the mutating action; real tracking has started.</summary>
    Accepted,

    /// <summary>Tracking ended — terminal, expired, or on-demand-unavailable.</summary>
    Archived,

    /// <summary>Transient/ambiguous failure awaiting re-evaluation.</summary>
    RetryPending,

    /// <summary>Business rejection; item stays for the ERP adapter.</summary>
    Error,
}

/// <summary>
/// How an accepted outbound item's tracking ended (<c>outbound-item</c>
/// <c>tracking_end</c>).
/// </summary>
public enum OutboundTrackingEnd
{
    /// <summary>The surviving axis reached terminal.</summary>
    Terminal,

    /// <summary>The lane's submitting window lapsed first.</summary>
    Expired,
}

/// <summary>
/// Status of an inbound document that has been quarantined
/// (<c>quarantine-item.status</c>).
/// </summary>
public enum QuarantineStatus
{
    /// <summary>Still awaiting resolution.</summary>
    Unresolved,

    /// <summary>The correct company has been restored and the item moved.</summary>
    Resolved,
}

/// <summary>
/// Where an inbound document's year came from: the date of issue when present,
/// otherwise the date of reception.
/// </summary>
public enum YearSource
{
    /// <summary>The parsed issue date was present and was used.</summary>
    IssueDate,

    /// <summary>Issue date was absent; the reception date was used instead.</summary>
    ReceptionDate,
}

/// <summary>
/// The two kinds of adapter-facing delta status events (<c>status-outbox</c>).
/// </summary>
public enum StatusEventKind
{
    /// <summary>A per-axis lifecycle state change.</summary>
    State,

    /// <summary>A bare, unpaired warning/alert advisory.</summary>
    Warning,
}
