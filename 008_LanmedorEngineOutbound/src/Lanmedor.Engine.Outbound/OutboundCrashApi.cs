namespace Lanmedor.Engine.Outbound;

/// <summary>
/// Named crash points inside the outbound service.
/// </summary>
public static class OutboundCrashPoints
{
    /// <summary>The request row is durable as Queued.</summary>
    public const string AfterQueueInsert = "outbound.after-queue-insert";

    /// <summary>
    /// Just before the document is submitted.
    /// </summary>
    public const string BeforeSubmit = "outbound.before-submit";

    /// <summary>The answer side committed; a kill here recovers the answered outcome.</summary>
    public const string AfterSubmitAnswer = "outbound.after-submit-answer";

    /// <summary>The returned document id is committed.</summary>
    public const string AfterDocumentIdCommit = "outbound.after-document-id-commit";

    /// <summary>Just before the archive commit.</summary>
    public const string BeforeArchiveCommit = "outbound.before-archive-commit";

    /// <summary>Just before the feed commit.</summary>
    public const string BeforeFeedCommit = "outbound.before-feed-commit";

    /// <summary>The breaker trip is committed.</summary>
    public const string AfterBreakerTripCommit = "outbound.after-breaker-trip-commit";

    /// <summary>The status file has been written.</summary>
    public const string AfterStatusFileWrite = "outbound.after-status-file-write";
}
