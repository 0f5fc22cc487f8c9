namespace Lanmedor.Api.Limits;

/// <summary>
/// At most <see cref="Limit"/> acquisitions in any window of the given length, kept as the log of
/// the acquisitions still inside the window. Not thread-safe: the owner locks.
/// </summary>
internal sealed class SlidingWindowCounter
{
    /// <summary>
    /// Stamps oldest first; never more than Limit, since TryAcquire enqueues only when a slot is
    /// free.
    /// </summary>
    private readonly Queue<DateTimeOffset> _stamps = new();
    private readonly TimeSpan _window;
    private readonly TimeProvider _time;

    public SlidingWindowCounter(int limit, TimeSpan window, TimeProvider time)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        ArgumentNullException.ThrowIfNull(time);
        Limit = limit;
        _window = window;
        _time = time;
    }

    /// <summary>The most acquisitions inside one window.</summary>
    public int Limit { get; }

    /// <summary>Takes one slot now, or returns false with how long until one frees.</summary>
    public bool TryAcquire(out TimeSpan wait)
    {
        wait = Wait();
        if (wait > TimeSpan.Zero)
        {
            return false;
        }

        _stamps.Enqueue(_time.GetUtcNow());
        return true;
    }

    /// <summary>How long until a slot frees; zero when one is free now. Takes nothing.</summary>
    public TimeSpan Wait()
    {
        var now = _time.GetUtcNow();
        // A stamp exactly one window old has already expired.
        while (_stamps.Count > 0 && _stamps.Peek() + _window <= now)
        {
            _stamps.Dequeue();
        }

        // When full, the wait lasts until the oldest stamp leaves: limit 2, window 60 s, stamps at
        // 0 s and 10 s, now 30 s, so the wait is 30 s.
        return _stamps.Count < Limit ? TimeSpan.Zero : _stamps.Peek() + _window - now;
    }
}
