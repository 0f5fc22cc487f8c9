using Microsoft.Extensions.Logging;
using Lanmedor.Core;
using Lanmedor.Core.Lanes;
using Lanmedor.Engine.Monitoring.Alerts;
using Lanmedor.Queue;
using Lanmedor.Queue.Repositories;
using System.Collections.Concurrent;

namespace Lanmedor.Engine.Monitoring.Keys;

/// <summary>
/// Whether a company's API key is about to expire, and telling operations about it.
///
/// Every evaluation refreshes the in-memory record and the stored warning state. Only when the
/// <see cref="KeyExpiryPolicy"/> says a warning is due do we speak.
/// </summary>
public sealed class KeyExpiryMonitor
{
    private readonly AlertDispatcher _alerts;
    private readonly RpQueueDatabase _database;
    private readonly TimeProvider _time;

    /// <summary>
    /// The expiry date last seen for each company, kept so the health report can show a company's
    /// key is nearly dead even while no job is running.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset?> _lastKnownExpiry = new(StringComparer.Ordinal);

    public KeyExpiryMonitor(AlertDispatcher alerts, RpQueueDatabase database, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(alerts);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(time);

        _alerts = alerts;
        _database = database;
        _time = time;
    }

    /// <summary>
    /// The most recent expiry date seen for a company across all of its sources, or <c>null</c>
    /// until a first key has been loaded.
    /// </summary>
    public DateTimeOffset? LastKnownExpiry(string companyId)
        => _lastKnownExpiry.GetValueOrDefault(companyId);

    /// <summary>
    /// Judges a just-loaded key against the <see cref="KeyExpiryPolicy"/> and records the outcome.
    /// Call this straight after every successful load, so the in-memory record always holds the
    /// key Rp is actually using.
    /// </summary>
    /// <returns>
    /// <c>true</c> when this call is the one that sent the warning out; <c>false</c> when no
    /// warning is due.
    /// </returns>
    public async Task<bool> EvaluateAsync(
        string companyId,
        KeyExpirySources sources,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);

        var expiresAt = sources.Resolve();
        // The in-memory record is updated before any database work. The health report shows the
        // new expiry even if the read or write below throws.
        _lastKnownExpiry[companyId] = expiresAt;

        var now = _time.GetUtcNow();

        DateTimeOffset? lastWarned;
        await using (var reader = await _database.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            var state = await WarningStateRepository.GetAsync(
                reader, companyId, "key_expiring", cancellationToken).ConfigureAwait(false);
            // With no stored state for "key_expiring", lastWarned is null and the policy sees a
            // company that has never been warned.
            lastWarned = state?.LastWarnedAtUtc;
        }

        var due = KeyExpiryPolicy.ShouldWarn(expiresAt, lastWarned, now);

        await using (var uow = await _database.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            // The check time is recorded on every call. The warned time is passed only when a
            // warning is due, and null otherwise.
            await WarningStateRepository.RecordAsync(
                uow, companyId, "key_expiring", now, due ? now : null,
                cancellationToken).ConfigureAwait(false);
            await uow.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The alert goes out only after the commit succeeds. A failed commit throws first and
        // sends nothing.
        if (due)
        {
            await _alerts.NotifyOnlyAsync(
                new RpAlert("key_expiring", companyId, AlertSeverity.Critical),
                cancellationToken).ConfigureAwait(false);
        }

        return due;
    }
}
