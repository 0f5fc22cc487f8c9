using Lanmedor.Api;
using Lanmedor.Core;
using Lanmedor.Engine.Monitoring.Alerts;
using Lanmedor.Queue;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Monitoring.Clock;

/// <summary>
/// The clock skew warning (§6.4.1). Reads the skew the client
/// last measured; warns again after the repeat interval while the
/// condition persists; quiets when the server agrees.
/// </summary>
public sealed class ClockMonitor
{
    private const string ReasonCode = "clock_skew";

    private readonly RpApiClient _client;
    private readonly AlertDispatcher _alerts;
    private readonly RpQueueDatabase _database;
    private readonly TimeProvider _time;
    private readonly TimeSpan _threshold;
    private readonly TimeSpan _repeatEvery;

    public ClockMonitor(
        RpApiClient client,
        AlertDispatcher alerts,
        RpQueueDatabase database,
        TimeProvider time,
        TimeSpan threshold,
        TimeSpan repeatEvery)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(alerts);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(threshold, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(repeatEvery, TimeSpan.Zero);

        _client = client;
        _alerts = alerts;
        _database = database;
        _time = time;
        _threshold = threshold;
        _repeatEvery = repeatEvery;
    }

    /// <summary>The skew the client last measured; null before the first reading.</summary>
    public TimeSpan? LastSkew => _client.LastServerDate?.Skew;

    /// <returns><c>true</c> when a warning was sent this tick.</returns>
    public async Task<bool> TickAsync(CancellationToken cancellationToken)
    {
        var skew = LastSkew;
        // Duration() ignores the sign, so a clock ahead or behind is treated alike. A skew exactly
        // at the threshold counts as agreement.
        if (skew is null || skew.Value.Duration() <= _threshold)
        {
            return false; // still in agreement
        }

        var now = _time.GetUtcNow();

        // Read the last warning instant first: a tick may only warn
        // when the repeat interval has passed.
        await using (var reader = await _database.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            var state = await WarningStateRepository.GetAsync(reader, AlertDispatcher.InstallationKey, ReasonCode, cancellationToken)
                .ConfigureAwait(false);
            // Strict less-than: a tick exactly one interval after the last warning warns again.
            if (state?.LastWarnedAtUtc is { } last && now - last < _repeatEvery)
            {
                return false; // already warned recently
            }
        }

        // The warning is recorded before it is notified. If notifying throws, the next tick still
        // waits out the full interval.
        await using (var uow = await _database.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            await WarningStateRepository.RecordAsync(
                    uow, AlertDispatcher.InstallationKey, ReasonCode, now, warnedAtUtc: now, cancellationToken)
                .ConfigureAwait(false);
            await uow.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // This class paces itself, so the dispatcher is asked only to notify.
        await _alerts.NotifyOnlyAsync(new RpAlert(ReasonCode, severity: AlertSeverity.Warning), cancellationToken)
            .ConfigureAwait(false);
        return true;
    }
}
