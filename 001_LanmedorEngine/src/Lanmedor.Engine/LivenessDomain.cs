namespace Lanmedor.Engine;

/// <summary>
/// The service-wide liveness signal's RESIDENCY mechanism (concept.md §12.7.1):
/// the set of heartbeat scopes currently opened. <see cref="ResidentAgentRuntime"/>
/// owns the one instance; each member scope registers its own heartbeat here
/// for as long as it is open, and once it is disposed its registration is gone.
/// </summary>
internal sealed class LivenessDomain
{
    /// <summary>
    /// Beat enumerates while Enter and Dispose add and remove; ConcurrentDictionary enumeration
    /// tolerates that without throwing, though a beat may miss a scope that is entering or leaving
    /// at that moment.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, Action> _inside = new();
    private long _nextId;

    /// <summary>
    /// Opens a member scope: from now until disposal the scope's heartbeat is
    /// part of the domain, and transfer progress observed through
    /// <see cref="Rp.Api.Transport.TransferProgress.Observe(Action)"/> beats the
    /// domain (concept.md §3.6.2).
    /// </summary>
    public IDisposable Enter(Action heartbeat)
    {
        ArgumentNullException.ThrowIfNull(heartbeat);
        // Ids start at 1 and are never reused, so entering twice with the same delegate gives two
        // separate entries.
        long id = Interlocked.Increment(ref _nextId);
        _inside[id] = heartbeat;
        return new Membership(this, id, Lanmedor.Api.Transport.TransferProgress.Observe(Beat));
    }

    /// <summary>Beats every open member scope.</summary>
    public void Beat()
    {
        // A heartbeat that throws stops this beat; the remaining scopes are not beaten.
        foreach (Action heartbeat in _inside.Values)
        {
            heartbeat();
        }
    }

    private sealed class Membership : IDisposable
    {
        private readonly LivenessDomain _domain;
        private readonly long _id;
        private readonly IDisposable _scope;

        public Membership(LivenessDomain domain, long id, IDisposable scope)
        {
            _domain = domain;
            _id = id;
            _scope = scope;
        }

        public void Dispose()
        {
            // Observation ends before the heartbeat entry is removed.
            _scope.Dispose();
            _domain._inside.TryRemove(_id, out _);
        }
    }
}
