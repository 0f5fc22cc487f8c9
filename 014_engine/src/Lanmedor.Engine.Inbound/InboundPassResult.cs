namespace Lanmedor.Engine.Inbound
{
    /// <summary>Why a pass ended.</summary>
    public enum InboundPassEnd
    {
        /// <summary>The pass drained the available work.</summary>
        Drained,
        /// <summary>The lane is withheld.</summary>
        Withheld,
        /// <summary>The pass stalled.</summary>
        Stalled,
        /// <summary>The lane is paused.</summary>
        Paused,
        /// <summary>The pass ended on a server error.</summary>
        ServerError,
        /// <summary>The lease cap was reached.</summary>
        LeaseCapReached,
        /// <summary>The per-pass budget was spent.</summary>
        BudgetSpent,
    }

    /// <summary>One pass over the lane.</summary>
    public sealed record InboundPassResult(
        InboundPassEnd End,
        int Stored,
        int Acked,
        int Quarantined,
        int Held,
        int NotAcked,
        System.TimeSpan NextPollDelay,
        string? Code);

    /// <summary>One re-evaluation of the quarantine.</summary>
    public sealed record ReevaluationResult(
        int Delivered, int AlreadyStored, int StillUnresolved, int Failed);
}
