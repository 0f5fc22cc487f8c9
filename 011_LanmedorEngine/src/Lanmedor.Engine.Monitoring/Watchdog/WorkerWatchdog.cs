using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

namespace Lanmedor.Engine.Monitoring.Watchdog;

/// <summary>
/// Restarts any background worker whose heartbeat has gone quiet.
///
/// A background loop that faults can stop with nothing to show why and nothing that restarts it. The
/// watchdog is the backstop - a worker that stops signalling liveness is restarted, up to a cap of
/// failed restarts.
///
/// <para>This class does not care what a worker does - it only observes that its heartbeat is
/// late.</para>
/// </summary>
public sealed partial class WorkerWatchdog
{
    private readonly TimeProvider _time;
    private readonly TimeSpan _staleAfter;
    private readonly int _maxFailedRestarts;
    private readonly TimeSpan _tickInterval;
    private readonly ILogger<WorkerWatchdog> _logger;
    private readonly ConcurrentDictionary<string, WorkerEntry> _workers = new(StringComparer.Ordinal);
    private DateTimeOffset _lastTickUtc;

    public WorkerWatchdog(
        TimeProvider time,
        TimeSpan staleAfter,
        int maxFailedRestarts,
        TimeSpan tickInterval,
        ILogger<WorkerWatchdog> logger)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(staleAfter, TimeSpan.Zero);
        // At least one restart is always allowed before a worker can be reported exhausted.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFailedRestarts, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(tickInterval, TimeSpan.Zero);
        ArgumentNullException.ThrowIfNull(logger);
        _time = time;
        _staleAfter = staleAfter;
        _maxFailedRestarts = maxFailedRestarts;
        _tickInterval = tickInterval;
        _logger = logger;
        // Ticks measure lateness from construction, or from the latest registration.
        _lastTickUtc = time.GetUtcNow();
    }

    /// <summary>Registers a worker and the delegate that restarts it.</summary>
    public void Register(string name, Func<CancellationToken, Task> restart)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(restart);
        var now = _time.GetUtcNow();
        // Re-registering a name replaces its entry, which resets the heartbeat and the attempt
        // count.
        _workers[name] = new WorkerEntry(restart, now, 0);
        // Registration becomes the baseline for the next tick, so the gap before it is not treated
        // as a paused host.
        _lastTickUtc = now;
    }

    /// <summary>Records that the named worker is alive.</summary>
    public void Heartbeat(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        var now = _time.GetUtcNow();
        // The add factory throws, so no entry is ever created for an unregistered name. A
        // heartbeat re-arms an exhausted worker by zeroing its attempts.
        _workers.AddOrUpdate(
            name,
            (_, _) => throw new InvalidOperationException("A heartbeat was received for a worker that was never registered."),
            (_, existing, nowArg) => existing with { LastHeartbeatUtc = nowArg, RestartAttempts = 0 },
            now);
    }

    /// <summary>The age of the named worker's last heartbeat, or null when it was never registered.</summary>
    public TimeSpan? StaleFor(string name)
    {
        if (!_workers.TryGetValue(name, out var entry))
            return null;
        return _time.GetUtcNow() - entry.LastHeartbeatUtc;
    }

    /// <summary>
    /// Evaluates every registered worker once: a stale worker below the restart cap is restarted, a
    /// worker at the cap is reported exhausted, a healthy one is left alone.
    /// </summary>
    public async Task<WatchdogTickResult> TickAsync(CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        DiscountLateTick(now);
        List<string>? restarted = null;
        List<string>? exhausted = null;
        foreach (var (name, entry) in _workers)
        {
            // A heartbeat exactly staleAfter old still counts as healthy.
            if (now - entry.LastHeartbeatUtc <= _staleAfter)
                continue;
            var attempts = entry.RestartAttempts;
            // An exhausted worker is not restarted again. It is reported on every tick while it
            // stays stale, until a heartbeat resets its attempts.
            if (attempts >= _maxFailedRestarts)
            {
                (exhausted ??= []).Add(name);
                LogExhausted(name, attempts);
                continue;
            }
            var attempt = attempts + 1;
            (restarted ??= []).Add(name);
            LogRestarting(name, attempt);
            var threw = false;
            try
            {
                // Restarts run one after another, so a slow restart delays the judging of the
                // remaining workers. A cancellation leaves TickAsync with this entry unchanged and
                // no result returned.
                await entry.Restart(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                threw = true;
                LogRestartFailed(name, ex.GetType().Name, ex.HResult);
            }
            // A restart counts as a liveness signal, so the next detection cannot charge the restart's
            // own duration against the worker - that would restart a slow-restarting worker forever.
            _workers[name] = entry with { RestartAttempts = attempt, LastHeartbeatUtc = _time.GetUtcNow() };
            // When the last allowed restart throws, the worker is reported exhausted on this tick.
            // When it returns normally, the worker is reported only once it goes stale again.
            if (threw && attempt >= _maxFailedRestarts)
            {
                (exhausted ??= []).Add(name);
                LogExhausted(name, attempt);
            }
        }
        // The flag is true exactly when at least one worker was reported exhausted on this tick.
        return new WatchdogTickResult(restarted ?? (IReadOnlyList<string>)Array.Empty<string>(),
            exhausted ?? (IReadOnlyList<string>)Array.Empty<string>(),
            exhausted is { Count: > 0 });
    }

    /// <summary>
    /// Discounts a late tick. When the time since the previous tick exceeds the tick interval by more
    /// than one further interval, the excess is added to every worker's last heartbeat (never past
    /// now), so a host that was paused does not restart every worker in one burst.
    /// </summary>
    private void DiscountLateTick(DateTimeOffset now)
    {
        // With a 10s interval, a tick 35s after the previous one loses 25s, which exceeds 10s, so
        // heartbeats move forward by 25s, capped at now. A tick after 18s loses 8s and nothing is
        // discounted. The discount starts only when the gap is more than twice the interval.
        var lost = now - _lastTickUtc - _tickInterval;
        // The baseline moves on every tick, so the same pause is never discounted twice.
        _lastTickUtc = now;
        if (lost <= _tickInterval)
            return;
        // ConcurrentDictionary's guarantees, not a precaution: enumeration tolerates concurrent
        // mutation, and Indexer and AddOrUpdate are atomic per call.
        foreach (var name in _workers.Keys)
        {
            // The thrower runs only when the worker disappeared between snapshot and update.
            _workers.AddOrUpdate(name, static (_, _) => throw new InvalidOperationException("A registered worker disappeared."),
                static (_, existing, arg) =>
                    // A heartbeat that is already at or past the tick time is kept, so fresh work
                    // never leaves the worker looking staler.
                    existing.LastHeartbeatUtc >= arg.Now ? existing : existing with { LastHeartbeatUtc = Min(existing.LastHeartbeatUtc + arg.Lost, arg.Now) },
                (Now: now, Lost: lost));
        }
        LogLateTick(lost, _workers.Count);
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    [LoggerMessage(EventId = 6104, Level = LogLevel.Information,
        Message = "Watchdog tick was late by {Lost}; that time is not counted against {Count} workers")]
    private partial void LogLateTick(TimeSpan lost, int count);

    [LoggerMessage(EventId = 6101, Level = LogLevel.Warning,
        Message = "Worker {Worker} is stale; restart attempt {Attempt}")]
    private partial void LogRestarting(string worker, int attempt);

    [LoggerMessage(EventId = 6102, Level = LogLevel.Error,
        Message = "Worker {Worker} restart threw {ExceptionType} (HResult {HResult})")]
    private partial void LogRestartFailed(string worker, string exceptionType, int hResult);

    [LoggerMessage(EventId = 6103, Level = LogLevel.Critical,
        Message = "Worker {Worker} exhausted its restart cap after {Attempt} failed restarts")]
    private partial void LogExhausted(string worker, int attempt);

    private sealed record WorkerEntry(
        Func<CancellationToken, Task> Restart,
        DateTimeOffset LastHeartbeatUtc,
        int RestartAttempts);
}
