using Lanmedor.Core.Domain;

namespace Lanmedor.Api.Limits;

/// <summary>
/// The per-key hourly budgets: each key spends at most the configured fraction of each server bucket
/// (<see cref="ServerBuckets"/>), stream opens further capped at the configured opens per hour, so
/// the client stops itself before the server would refuse it.
/// </summary>
internal sealed class KeyBudgets
{
    private static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly double _fraction;
    private readonly int _sseMaxOpensPerHour;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    /// <summary>
    /// One counter per key, mode and bucket seen; entries are never removed.
    /// </summary>
    private readonly Dictionary<(string Key, CompanyMode Mode, BudgetBucket Bucket), SlidingWindowCounter> _counters = [];

    public KeyBudgets(double fraction, int sseMaxOpensPerHour, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _fraction = fraction;
        _sseMaxOpensPerHour = sseMaxOpensPerHour;
        _time = time;
    }

    /// <summary>Spends one unit of the caller's bucket, or returns false with how long until one frees.</summary>
    public bool TryAcquire(ApiCaller caller, BudgetBucket bucket, out TimeSpan wait)
    {
        // SlidingWindowCounter is not thread-safe; every access goes through this lock.
        lock (_lock)
        {
            return Counter(caller, bucket).TryAcquire(out wait);
        }
    }

    /// <summary>How long until the caller's bucket has a unit; zero when it has one now.</summary>
    public TimeSpan Wait(ApiCaller caller, BudgetBucket bucket)
    {
        lock (_lock)
        {
            return Counter(caller, bucket).Wait();
        }
    }

    private SlidingWindowCounter Counter(ApiCaller caller, BudgetBucket bucket)
    {
        var key = (caller.Key.Reveal(), caller.Mode, bucket);
        if (!_counters.TryGetValue(key, out var counter))
        {
            // Floored: a 120/h bucket at fraction 0.5 gives 60. A product below 1 floors to 0,
            // which the counter's constructor rejects.
            int limit = (int)Math.Floor(ServerBuckets.PerHour(bucket, caller.Mode) * _fraction);
            if (bucket == BudgetBucket.StreamOpen)
            {
                // The stream-open cap applies after the fraction: 60 at 0.5 is 30, capped to 20
                // when 20 opens per hour are configured.
                limit = Math.Min(limit, _sseMaxOpensPerHour);
            }

            counter = new SlidingWindowCounter(limit, Window, _time);
            _counters[key] = counter;
        }

        return counter;
    }
}
