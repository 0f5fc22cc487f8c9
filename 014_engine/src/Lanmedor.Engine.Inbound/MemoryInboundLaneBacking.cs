using System;
using System.Collections.Concurrent;
using Lanmedor.Core.Lanes;

namespace Lanmedor.Engine.Inbound
{
    /// <summary>An in-process inbound lane backing. State lives for the lifetime of the
    /// process only.</summary>
    internal sealed class MemoryInboundLaneBacking : IInboundLaneBacking
    {
        private readonly ConcurrentDictionary<string, CompanyLaneState> _states =
            new(StringComparer.Ordinal);

        public CompanyLaneState Current(string companyId)
        {
            ArgumentException.ThrowIfNullOrEmpty(companyId);
            // A company seen for the first time gets a stored fresh state, so Exchange always
            // finds an entry to compare against.
            return _states.GetOrAdd(companyId, id => new CompanyLaneState(id));
        }

        /// <remarks>A compare-and-swap loop: the transition is re-run until the stored
        /// value it was computed from is still the current one.</remarks>
        public (CompanyLaneState Before, CompanyLaneState After) Exchange(
            string companyId, Func<CompanyLaneState, CompanyLaneState> transition)
        {
            CompanyLaneState before;
            CompanyLaneState after;
            // A failed TryUpdate means another writer replaced the entry after the read, so the
            // transition can run more than once per call.
            do
            {
                before = Current(companyId);
                after = transition(before);
            } while (!_states.TryUpdate(companyId, after, before));
            return (before, after);
        }
    }
}
