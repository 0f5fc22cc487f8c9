using Lanmedor.Api.Transport;

namespace Lanmedor.Api.Limits;

/// <summary>
/// The installation-wide pacing service for vendor sends. Send paths never get refused here: they
/// wait until the per-minute budget admits them, or until cancellation.
/// </summary>
public sealed class InstallationRateLimiter
{
    internal static readonly TimeSpan ProgressSlice = TimeSpan.FromSeconds(30);

    private readonly SlidingWindowCounter _counter;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    /// <summary>
    /// MinValue means no pause is in force.
    /// </summary>
    private DateTimeOffset _pausedUntil = DateTimeOffset.MinValue;

    /// <summary>A pacer at <paramref name="perMinute"/> over <paramref name="time"/>.</summary>
    public InstallationRateLimiter(int perMinute, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
        _counter = new SlidingWindowCounter(perMinute, TimeSpan.FromMinutes(1), time);
    }

    /// <summary>The configured per-minute ceiling.</summary>
    public int PerMinute => _counter.Limit;

    /// <summary>
    /// Delays until the installation-wide budget admits one more vendor send, slicing the wait and
    /// reporting the transfer conductor every slice: a send queued behind the budget must show
    /// progress while it waits, else the byte-idle conductor misfires and resends its request.
    /// </summary>
    public async ValueTask WaitAsync(CancellationToken cancellationToken)
    {
        for (;;)
        {
            TimeSpan wait;
            lock (_lock)
            {
                var now = _time.GetUtcNow();
                // The pause is checked before the counter, so a Retry-After blocks even with
                // budget left and takes no slot.
                if (now < _pausedUntil)
                {
                    wait = _pausedUntil - now;
                }
                else if (_counter.TryAcquire(out wait))
                {
                    return;
                }
            }

            // Each sleep is capped at one slice, then the budget is checked again: a 75 s wait
            // becomes 30 s, 30 s, 15 s, with a progress report after each. No slot is reserved
            // while sleeping, so another waiter may take it first.
            await Task.Delay(wait < ProgressSlice ? wait : ProgressSlice, _time, cancellationToken)
                .ConfigureAwait(false);
            TransferProgress.Report();
        }
    }

    /// <summary>
    /// Honors a remote Retry-After: the whole installation pauses until
    /// <paramref name="until"/> (never shortened by a later, smaller pause).
    /// </summary>
    public void PauseUntil(DateTimeOffset until)
    {
        lock (_lock)
        {
            // Only extends a pause; a shorter Retry-After arriving later is ignored.
            if (until > _pausedUntil)
            {
                _pausedUntil = until;
            }
        }
    }
}
