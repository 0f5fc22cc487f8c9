using System.Runtime.Versioning;

// ── Per-(caller, message) rate limit ─────────────────────────────────────────
//
// A sliding window keyed by the caller SID (or the anonymous key when there is
// no caller) and the message name admits at most Permits calls per Window.
//
// The backing map is pruned of fully expired keys whenever it is touched.

namespace Lanmedor.Ipc;

public sealed class PerCallerRateLimiter
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);
    public const int Permits = 6;
    public const string AnonymousKey = "anonymous";

    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private readonly Dictionary<(string Sid, string Message), Queue<DateTimeOffset>> _calls = new();

    public PerCallerRateLimiter(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
    }

    /// <summary>Records a tentative call; returns false once the window is full.</summary>
    public bool TryAcquire(CallerPrincipal? caller, string message)
    {
        ArgumentException.ThrowIfNullOrEmpty(message);

        var now = _time.GetUtcNow();
        var sid = caller?.UserSid ?? AnonymousKey;
        var key = (sid, message);

        lock (_gate)
        {
            // prune expired keys so a stream of unique SIDs cannot grow the map unboundedly
            foreach (var stale in _calls.Where(e => e.Value.Count == 0 || now - e.Value.Last() >= Window).Select(e => e.Key).ToList())
                _calls.Remove(stale);

            if (!_calls.TryGetValue(key, out var log))
            {
                log = new Queue<DateTimeOffset>(Permits);
                _calls[key] = log;
            }

            while (log.Count > 0 && now - log.Peek() >= Window)
                log.Dequeue();

            if (log.Count >= Permits)
                return false;

            log.Enqueue(now);
            return true;
        }
    }
}
