/*
 * Keeps each company's lane state in a concurrent dictionary, creating a fresh state on first read
 * and applying transitions through a retrying compare-and-swap loop.
 */
using System.Collections.Concurrent;

using Lanmedor.Core.Lanes;

namespace Lanmedor.Engine.Outbound;

/// <summary>
/// The in-memory <see cref="ILaneStateBacking"/>: the fallback composition without a control
/// store.
/// </summary>
internal sealed class MemoryLaneStateBacking : ILaneStateBacking
{
    private readonly ConcurrentDictionary<string, CompanyLaneState> _states =
        new(StringComparer.Ordinal);

    /// <inheritdoc />
    public CompanyLaneState Current(string companyId)
    {
        return _states.GetOrAdd(companyId, static id => new(id));
    }

    /// <inheritdoc />
    public IReadOnlyList<CompanyLaneState> Snapshot()
    {
        var snapshot = new List<CompanyLaneState>();
        // Sorts ordinally, matching the dictionary's key comparison, and copies into a list so
        // later writes leave the returned view unchanged.
        snapshot.AddRange(_states.Values.OrderBy(static s => s.CompanyId, StringComparer.Ordinal));
        return snapshot.AsReadOnly();
    }

    /// <inheritdoc />
    public (CompanyLaneState Before, CompanyLaneState After) Exchange(
        string companyId, Func<CompanyLaneState, CompanyLaneState> transition)
    {
        CompanyLaneState before;
        CompanyLaneState after;

        do
        {
            before = Current(companyId);
            // The transition may run several times when TryUpdate loses a race, so it must be a
            // pure function of its input.
            after = transition(before);
        }
        while (!_states.TryUpdate(companyId, after, before));

        return (before, after);
    }
}
