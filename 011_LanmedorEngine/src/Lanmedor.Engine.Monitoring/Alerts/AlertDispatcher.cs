/*
 * Raises alerts through the notifier and keeps pacing state in the queue database so that repeated
 * disk warnings are only recorded once per repeat interval. For a disk level it reads the
 * installation warning state, always notifies, and when the warning is due records it. If there is
 * no status file writer, only the installation key is recorded. Otherwise each company's warning
 * is recorded together with the installation's in one unit of work and committed before the status
 * files are written. Those files are then written with the sequence number each company got from
 * that recording.
 */
using Lanmedor.Core;
using Lanmedor.Core.Disk;
using Lanmedor.Core.Domain;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Monitoring.Alerts;

/// <summary>
/// Notifies an alert, and where alerts are paced (§6.4.1) records that
/// the paced alert was sent — and, for an installation-scope warning,
/// writes it into the status file of every company.
/// </summary>
public sealed class AlertDispatcher
{
    /// <summary>The installation-scope warning key (§5.1.3).</summary>
    public const string InstallationKey = "_installation";

    private readonly INotifier _notifier;
    private readonly StatusFileWriter? _statusFileWriter;
    private readonly RpQueueDatabase _database;
    private readonly TimeProvider _time;
    private readonly TimeSpan _repeatEvery;

    public AlertDispatcher(
        INotifier notifier,
        StatusFileWriter? statusFileWriter,
        RpQueueDatabase database,
        TimeProvider time,
        TimeSpan repeatEvery)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(time);
        // A zero or negative interval throws here, so the due check below always compares against
        // a positive span.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(repeatEvery, TimeSpan.Zero);

        _notifier = notifier;
        _statusFileWriter = statusFileWriter;
        _database = database;
        _time = time;
        _repeatEvery = repeatEvery;
    }

    /// <summary>Notifies an alert whose pacing the caller owns.</summary>
    public Task NotifyOnlyAsync(RpAlert alert, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(alert);
        return _notifier.NotifyAsync(alert, cancellationToken);
    }

    /// <summary>The disk level raised (§3.3.1 step 3): always notifies;
    /// records and refreshes the status file only when due.</summary>
    public async Task RaiseDiskAsync(DiskLevel level, IReadOnlyList<Company> companies, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(companies);
        // An Ok level returns before any database read or notification.
        if (level is DiskLevel.Ok)
        {
            return;
        }

        // A non-Ok level without a reason code is treated as an internal error, not silently
        // skipped.
        var code = DiskThresholds.ReasonCode(level) ?? throw new InvalidOperationException("disk_level_without_code");
        var now = _time.GetUtcNow();

        bool due;
        await using (var reader = await _database.OpenReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            var state = await WarningStateRepository.GetAsync(reader, InstallationKey, code, cancellationToken)
                .ConfigureAwait(false);
            // Due when there is no stored state or no last warning, or the elapsed time reaches
            // the interval. With a one-hour interval and a last warning at 10:00, 10:30 is not due
            // and 11:00 is due, because the comparison is inclusive.
            due = state?.LastWarnedAtUtc is not { } last || now - last >= _repeatEvery;
        }

        // The notification goes out before the due check is acted on, so every raise notifies even
        // when nothing is recorded.
        await _notifier.NotifyAsync(
                new RpAlert(code, severity: level is DiskLevel.Critical ? AlertSeverity.Critical : AlertSeverity.Warning),
                cancellationToken)
            .ConfigureAwait(false);

        if (!due)
        {
            return;
        }

        if (_statusFileWriter is null)
        {
            await using var uow = await _database.BeginAsync(cancellationToken).ConfigureAwait(false);
            await WarningStateRepository.RecordAsync(uow, InstallationKey, code, now, warnedAtUtc: now, cancellationToken)
                .ConfigureAwait(false);
            await uow.CommitAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Every company's sequence is recorded together with the
        // installation warning before the status files are written.
        var sequences = new Dictionary<string, int>(StringComparer.Ordinal);
        await using (var uow = await _database.BeginAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var company in companies)
            {
                // RecordAsync returns the company's sequence. A company ID that appears twice
                // keeps the later value.
                sequences[company.CompanyId] = await WarningStateRepository.RecordAsync(
                        uow, company.CompanyId, code, now, warnedAtUtc: now, cancellationToken)
                    .ConfigureAwait(false);
            }

            await WarningStateRepository.RecordAsync(uow, InstallationKey, code, now, warnedAtUtc: now, cancellationToken)
                .ConfigureAwait(false);
            await uow.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The lookup throws for any company ID that was not in the list passed to this call.
        await _statusFileWriter.WriteInstallationWarningAsync(
                code,
                now,
                companyId => sequences[companyId],
                cancellationToken)
            .ConfigureAwait(false);
    }
}
