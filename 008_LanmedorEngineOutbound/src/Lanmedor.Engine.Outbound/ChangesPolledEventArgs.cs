namespace Lanmedor.Engine.Outbound;

/// <summary>
/// The changes poller's per-round announcement: the permission stream was found withdrawn
/// mid-session. The poller reads the reply before tearing the session down and announces it
/// here, so the Outbound service can tear its session down immediately, log the transition, and
/// point the operator at the next step.
/// </summary>
public sealed class ChangesPolledEventArgs : EventArgs
{
    /// <param name="companyId">
    /// The company whose round announced it — informational only.
    /// </param>
    /// <param name="streamAvailable">
    /// The reply's stream-available condition (absent or unparsable → <c>false</c>).
    /// </param>
    public ChangesPolledEventArgs(string companyId, bool streamAvailable)
    {
        // The flag arrives already resolved; nothing here re-reads the reply, so an absent or
        // unparsable condition must be mapped to false before construction.
        CompanyId = companyId;
        StreamAvailable = streamAvailable;
    }

    /// <summary>The company whose round announced it — informational.</summary>
    public string CompanyId { get; }

    /// <summary>
    /// <c>true</c> when the reply's <c>adis-stream-available</c> condition currently holds.
    /// Absent or unparsable → <c>false</c>.
    /// </summary>
    public bool StreamAvailable { get; }
}
