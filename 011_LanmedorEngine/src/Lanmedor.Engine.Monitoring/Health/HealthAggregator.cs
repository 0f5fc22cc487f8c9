/*
 * Assembles the health report from several sources: a fresh disk check of two paths, the count and
 * age of open outbound queue items read from the database, each company's lane pause state, its
 * key expiry and stream connection status, plus caller-supplied inputs for everything else.
 * BuildAsync only reads, and WriteNowAsync builds first and then hands the result to the writer.
 * The key expiry shown is whatever the key monitor last held in memory, so it stays null for a
 * company until one of its keys has been evaluated.
 */
using Lanmedor.Core;
using Lanmedor.Contracts;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Lanes;
using Lanmedor.Engine.Monitoring.Disk;
using Lanmedor.Engine.Monitoring.Keys;
using Lanmedor.Engine.Monitoring.Lanes;
using Lanmedor.Engine.Monitoring.Sse;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;

namespace Lanmedor.Engine.Monitoring.Health;

/// <summary>
/// Builds the numbers <c>health.json</c> is about from the app's own records, and writes it.
/// </summary>
public sealed class HealthAggregator
{
    private readonly HealthWriter _writer;
    private readonly DiskMonitor _diskMonitor;
    private readonly string _rootPath;
    private readonly string _dataRootPath;
    private readonly CompanyLaneStore _lanes;
    private readonly SseSupervisor _sse;
    private readonly KeyExpiryMonitor _keyExpiry;
    private readonly RpQueueDatabase _database;
    private readonly TimeProvider _time;

    public HealthAggregator(
        HealthWriter writer,
        DiskMonitor diskMonitor,
        string rootPath,
        string dataRootPath,
        CompanyLaneStore lanes,
        SseSupervisor sse,
        KeyExpiryMonitor keyExpiry,
        RpQueueDatabase database,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(diskMonitor);
        // Both paths must be non-empty because DiskMonitor.Check rejects an empty path on every
        // build, so checking here makes the failure happen at construction instead.
        ArgumentException.ThrowIfNullOrEmpty(rootPath);
        ArgumentException.ThrowIfNullOrEmpty(dataRootPath);
        ArgumentNullException.ThrowIfNull(lanes);
        ArgumentNullException.ThrowIfNull(sse);
        ArgumentNullException.ThrowIfNull(keyExpiry);
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(time);

        _writer = writer;
        _diskMonitor = diskMonitor;
        _rootPath = rootPath;
        _dataRootPath = dataRootPath;
        _lanes = lanes;
        _sse = sse;
        _keyExpiry = keyExpiry;
        _database = database;
        _time = time;
    }

    /// <summary>
    /// Assembles the report from a disk check, a queue query and the lane store.
    /// </summary>
    public async Task<HealthV1> BuildAsync(
        HealthInputs inputs,
        IReadOnlyList<Company> companies,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(companies);

        // Disk space is measured again on each build and never cached.
        var disk = _diskMonitor.CheckBoth(_rootPath, _dataRootPath);
        var (queueSize, oldestAge) = await QueueSnapshotAsync(cancellationToken).ConfigureAwait(false);

        var records = new List<HealthCompanyV1>(companies.Count);
        foreach (var company in companies)
        {
            // PauseReason carries the lane's single pause code, while PausedLanes lists each
            // paused direction separately.
            var lane = _lanes.Get(company.CompanyId);
            // StreamConnected is true if either the "changes" or the "inbound" stream is
            // connected, so a company shows as disconnected only when both are down.
            records.Add(new HealthCompanyV1
            {
                CompanyId = company.CompanyId,
                KeyExpiresAt = _keyExpiry.LastKnownExpiry(company.CompanyId),
                LanePaused = lane.IsAnyPaused,
                PauseReason = lane.PauseCode,
                StreamConnected =
                    _sse.IsConnected(company.CompanyId, "changes")
                    || _sse.IsConnected(company.CompanyId, "inbound"),
                PausedLanes = PausedLanesOf(lane),
            });
        }

        // GeneratedAtUtc is read after the queue query finishes, so it can be a little later than
        // the volumes' MeasuredAtUtc values.
        return new HealthV1
        {
            GeneratedAtUtc = _time.GetUtcNow(),
            ServiceState = inputs.ServiceState,
            RpVersion = inputs.RpVersion,
            LastSuccessfulConnectionAtUtc = inputs.LastSuccessfulConnectionAtUtc,
            LastSuccessfulTransferAtUtc = inputs.LastSuccessfulTransferAtUtc,
            QueueSize = queueSize,
            OldestItemAgeSeconds = oldestAge,
            LastErrorCode = inputs.LastErrorCode,
            Volumes = new HealthVolumesV1
            {
                Root = DiskMonitor.ToHealth(disk.Root),
                RpData = DiskMonitor.ToHealth(disk.RpData),
            },
            Companies = records,
            SelfCheck = inputs.SelfCheck,
        };
    }

    /// <summary>
    /// A company's paused lanes, as the client names them.
    /// </summary>
    private static List<HealthLane> PausedLanesOf(CompanyLaneState lane)
    {
        // Outbound is always added before inbound, so a company paused both ways yields [Outbound,
        // Inbound], and an unpaused one yields an empty list rather than null.
        var lanes = new List<HealthLane>(capacity: 2);
        if (lane.IsOutboundPaused)
        {
            lanes.Add(HealthLane.Outbound);
        }
        if (lane.IsInboundPaused)
        {
            lanes.Add(HealthLane.Inbound);
        }
        return lanes;
    }

    /// <summary>
    /// Builds and writes in one step.
    /// </summary>
    public async Task<HealthV1> WriteNowAsync(
        HealthInputs inputs,
        IReadOnlyList<Company> companies,
        CancellationToken cancellationToken)
    {
        // The report is built completely before anything is written, so if the disk or queue read
        // throws, nothing is written. The caller gets back exactly the report that was written.
        var health = await BuildAsync(inputs, companies, cancellationToken).ConfigureAwait(false);
        await _writer.WriteAsync(health, cancellationToken).ConfigureAwait(false);
        return health;
    }

    private async Task<(long Queue, long? OldestAgeSeconds)> QueueSnapshotAsync(
        CancellationToken cancellationToken)
    {
        await using var reader = await _database.OpenReaderAsync(cancellationToken).ConfigureAwait(false);

        var items = await OutboundItemRepository.ListOpenAsync(reader, cancellationToken).ConfigureAwait(false);
        // An empty queue reports size 0 with a null age, meaning there is no oldest item, which is
        // different from an age of zero seconds.
        if (items.Count == 0)
        {
            return (0, null);
        }

        var oldest = items.Min(item => item.CreatedAtUtc);
        // The cast truncates, so an oldest item created 90.7 seconds ago reports 90. A
        // CreatedAtUtc later than now gives a negative span, which is clamped to 0.
        var age = (long)Math.Max(0, (_time.GetUtcNow() - oldest).TotalSeconds);
        return (items.Count, age);
    }
}
