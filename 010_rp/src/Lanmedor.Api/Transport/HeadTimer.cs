namespace Lanmedor.Api.Transport;

/// <summary>
/// A one-shot timer that cancels <see cref="CancellationTokenSource"/> when it fires, unless it was
/// disposed first. Arming is idempotent and has no effect after disposal.
/// </summary>
internal sealed class HeadTimer : IDisposable
{
    private readonly CancellationTokenSource _cts;
    private readonly TimeProvider _time;
    private readonly TimeSpan _timeout;
    private readonly Lock _lock = new();
    private ITimer? _timer;
    private bool _done;

    public HeadTimer(CancellationTokenSource cts, TimeSpan timeout, TimeProvider time)
    {
        _cts = cts;
        _timeout = timeout;
        _time = time;
    }

    /// <summary>True when the timer fired before disposal.</summary>
    public bool Fired { get; private set; }

    /// <summary>Starts the timer once; later calls and calls after disposal do nothing.</summary>
    public void Arm()
    {
        lock (_lock)
        {
            // Arming twice or after Dispose is a no-op, so only one timer ever exists.
            if (_done || _timer != null)
            {
                return;
            }

            _timer = _time.CreateTimer(_ => Fire(), null, _timeout, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        ITimer? timer;
        lock (_lock)
        {
            // Set under the lock, so a Fire racing with Dispose sees it and neither sets Fired nor
            // cancels.
            _done = true;
            timer = _timer;
        }

        // Disposed outside the lock, after the timer reference has been captured under it.
        timer?.Dispose();
    }

    private void Fire()
    {
        lock (_lock)
        {
            if (_done)
            {
                return;
            }

            // Fired is set under the lock, but the cancel runs outside it.
            Fired = true;
        }

        try
        {
            // The token source may already have been disposed by its owner; that case is
            // swallowed.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
