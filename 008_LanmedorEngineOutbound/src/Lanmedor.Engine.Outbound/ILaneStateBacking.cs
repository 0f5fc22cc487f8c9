using Lanmedor.Core.Lanes;

namespace Lanmedor.Engine.Outbound;

/// <summary>
/// Where an <see cref="OutboundLaneRegistry"/>'s per-company <see cref="CompanyLaneState"/>
/// lives — the backing seam, with an in-memory fallback for composition without a control store.
/// </summary>
public interface ILaneStateBacking
{
    /// <summary>
    /// Whether the startup pause bootstrap (control store → registry) is mandatory. Default
    /// <c>true</c>: the eager pass is the safe shape.
    /// </summary>
    bool RequiresPauseRestoreAtStart
    {
        // A default interface member: an implementation that does not declare this property, such
        // as the in-memory backing, reports true, so the startup pause restore always runs for it.
        get { return true; }
    }

    /// <summary>The company's current state, creating the closed unpaused state on first use.</summary>
    CompanyLaneState Current(string companyId);

    /// <summary>
    /// Atomically transitions the company's state: an update conflict re-reads the winner before
    /// re-applying the transition, so concurrent writers never lose an update. Returns the states
    /// before and after the applied transition.
    /// </summary>
    (CompanyLaneState Before, CompanyLaneState After) Exchange(
        string companyId, Func<CompanyLaneState, CompanyLaneState> transition);

    /// <summary>
    /// Every held state, ordered by company id.
    /// </summary>
    IReadOnlyList<CompanyLaneState> Snapshot();
}
