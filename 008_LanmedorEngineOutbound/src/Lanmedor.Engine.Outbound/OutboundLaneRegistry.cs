using Lanmedor.Core.Lanes;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Outbound;

/// <summary>
/// The outbound service's live view of every served company's <see cref="CompanyLaneState"/> —
/// breaker status and pauses — and the single owner of their mutation.
/// </summary>
/// <remarks>
/// The records are immutable; the registry applies transitions through its
/// <see cref="ILaneStateBacking"/>, which retries on update conflicts, so observers always see a
/// consistent snapshot.
/// </remarks>
public sealed class OutboundLaneRegistry
{
    private readonly ILaneStateBacking _backing;

    /// <summary>
    /// A registry with an in-memory backing — the fallback when the registry is hosted without
    /// the control store.
    /// </summary>
    public OutboundLaneRegistry()
        : this(new MemoryLaneStateBacking())
    {
    }

    /// <summary>
    /// A registry over <paramref name="backing"/>.
    /// </summary>
    public OutboundLaneRegistry(ILaneStateBacking backing)
    {
        ArgumentNullException.ThrowIfNull(backing);
        _backing = backing;
    }

    /// <summary>The live state for a known company, or an unpaused closed state if unknown.</summary>
    public CompanyLaneState Get(string companyId)
    {
        // The backing creates a closed, unpaused state on first use, so a lookup of an unknown id
        // adds that company to Snapshot.
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        return _backing.Current(companyId);
    }

    /// <summary>
    /// Whether the eager pause bootstrap (control store → lanes) is mandatory for this
    /// composition, as reported by the backing.
    /// </summary>
    internal bool RequiresPauseRestoreAtStart
    {
        get { return _backing.RequiresPauseRestoreAtStart; }
    }

    /// <summary>All live states, ordered by company id.</summary>
    public IReadOnlyList<CompanyLaneState> Snapshot()
    {
        return _backing.Snapshot();
    }

    /// <summary>
    /// Applies a pure transition through the backing and returns whether pause membership
    /// changed.
    /// </summary>
    public bool Update(string companyId, Func<CompanyLaneState, CompanyLaneState> transition)
    {
        // The transition is passed to Exchange, which may invoke it several times under
        // contention.
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentNullException.ThrowIfNull(transition);

        (var before, var after) = _backing.Exchange(companyId, transition);
        // Only pause membership is reported. A transition that changes breaker status but leaves
        // the pause keys alone returns false.
        return !SamePauses(before, after);
    }

    /// <summary>
    /// Restores a persisted state's pauses into the live state (startup bootstrap).
    /// </summary>
    public bool Restore(CompanyLaneState persisted)
    {
        ArgumentNullException.ThrowIfNull(persisted);

        // Pauses are folded onto the live state rather than replacing it, so live pauses survive.
        // With no persisted pauses, the state is returned unchanged and the result is false.
        return Update(persisted.CompanyId, state =>
            persisted.Pauses.Values.Aggregate(state, CompanyLaneStateRepository.WithPause));
    }

    /// <summary>
    /// Applies the company's key-replaced transition.
    /// </summary>
    public bool OnKeyReplaced(string companyId)
    {
        return Update(companyId, state => state.OnKeyReplaced());
    }

    /// <summary>Resets the company's breaker.</summary>
    public bool ResetBreaker(string companyId)
    {
        return Update(companyId, state => state.ResetBreaker());
    }

    /// <summary>Clears the company's configuration pause, pausing nothing else (the probe's success path).</summary>
    public bool ClearConfigurationPause(string companyId)
    {
        return Update(companyId, state => state.ClearConfigurationPause());
    }

    private static bool SamePauses(CompanyLaneState a, CompanyLaneState b)
    {
        // Compares pause key sets only. Equal counts plus containment mean the same set, so a
        // pause whose value changed under the same key counts as unchanged.
        return a.Pauses.Count == b.Pauses.Count && a.Pauses.Keys.All(b.Pauses.ContainsKey);
    }
}
