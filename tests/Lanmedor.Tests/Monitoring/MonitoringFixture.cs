using Lanmedor.Core;
using Lanmedor.Core.Disk;
using Lanmedor.Core.Domain;
using Lanmedor.Engine.Monitoring.Alerts;
using Lanmedor.Engine.Monitoring.Disk;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Time.Testing;

namespace Lanmedor.Tests.Monitoring;

/// <summary>
/// A contract root and data root under a temporary folder (one live company with a PU branch), the queue
/// database in the data root, a recording notifier and volumes whose free space a test sets.
/// </summary>
public sealed class MonitoringFixture : IAsyncDisposable
{
    public const string CompanyId = "company-1";
    /// <summary>
    /// 2^30 bytes.
    /// </summary>
    public const long GB = 1L << 30;

    private readonly string _temp = Directory.CreateTempSubdirectory("monitoring-").FullName;

    /// <summary>
    /// Private because the queue must be opened asynchronously; use CreateAsync.
    /// </summary>
    private MonitoringFixture()
    {
        Layout = new FileContractLayout(new FileContractOptions
        {
            Root = Directory.CreateDirectory(Path.Join(_temp, "erp")).FullName,
            DataRoot = Path.Join(_temp, "data"),
            Companies = [Company],
        }, TimeZoneInfo.Utc);
        // Later tests write into the contract tree, so it must exist before any of them run.
        Assert.True(new TreeGuard(Layout, Fs).EnsureTree().Passed);
        // The monitor reads Volumes, so a test changes free space by setting Volumes.Space.
        Disks = new DiskMonitor(Volumes, DiskThresholds.Default, Time);
    }

    /// <summary>
    /// Starts at the real current time and moves only when a test advances it.
    /// </summary>
    public FakeTimeProvider Time { get; } = new(DateTimeOffset.UtcNow);

    public IRpFileSystem Fs { get; } = new PhysicalFileSystem();

    public Company Company { get; } = new(CompanyId, CompanyMode.Live, [new Branch(ModuleId.Pu, "2020123456")]);

    public FileContractLayout Layout { get; }

    public RpQueueDatabase Queue { get; private set; } = null!;

    public RecordingNotifier Notifier { get; } = new();

    public Volumes Volumes { get; } = new();

    public DiskMonitor Disks { get; }

    public static async Task<MonitoringFixture> CreateAsync()
    {
        var fixture = new MonitoringFixture();
        fixture.Queue = await RpQueueDatabase.OpenAsync(Path.Join(fixture.Layout.DataRoot, "queue.db"), CancellationToken.None);
        return fixture;
    }

    /// <summary>The dispatcher as the engine builds it: the notifier, STATUS warnings, the queue's warning state.</summary>
    public AlertDispatcher Alerts(TimeSpan repeatEvery) =>
        new(Notifier, new StatusFileWriter(Layout, Fs), Queue, Time, repeatEvery);

    public string[] StatusFiles() =>
        Directory.GetFiles(Layout.MasterDirectory(MasterFolder.Status), "*.status.json", SearchOption.AllDirectories);

    /// <summary>The codes raised so far, in order.</summary>
    public IReadOnlyList<string> Raised() => [.. Notifier.Raised.Select(a => a.Code)];

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms and fails the test after 10 seconds.
        for (var waited = TimeSpan.Zero; !condition(); waited += TimeSpan.FromMilliseconds(20))
        {
            Assert.True(waited < TimeSpan.FromSeconds(10), "condition not met in time");
            await Task.Delay(20);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Pooled SQLite connections keep queue.db open; clearing them lets the directory be
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_temp, recursive: true);
        return ValueTask.CompletedTask;
    }
}

public sealed class RecordingNotifier : INotifier
{
    public List<RpAlert> Raised { get; } = [];

    public Task NotifyAsync(RpAlert alert, CancellationToken cancellationToken)
    {
        // Alerts can come from concurrent tasks, so adds are serialised on the list.
        lock (Raised)
            Raised.Add(alert);
        return Task.CompletedTask;
    }
}

/// <summary>Both volumes report the free space the test sets.</summary>
public sealed class Volumes : IVolumeInfo
{
    /// <summary>
    /// Defaults to 500 of 1000 GB free, 50 %, which counts as ok.
    /// </summary>
    public VolumeSpace Space { get; set; } = new(500 * MonitoringFixture.GB, 1000 * MonitoringFixture.GB);

    public VolumeSpace GetSpace(string path) => Space;
}
