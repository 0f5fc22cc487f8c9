using Lanmedor.Api;
using Lanmedor.Api.Limits;
using Lanmedor.Core;
using Lanmedor.Engine.Outbound;
using Lanmedor.FileContract;
using Lanmedor.Queue;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using Lanmedor.Tests.FileContract;
using Lanmedor.Tests.Monitoring;
using Lanmedor.Tests.RpServer;
using Lanmedor.Tests.Settings;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanmedor.Tests.Outbound;

/// <summary>
/// The outbound engine as its constructor asks for it: a contract root and data root under a temporary
/// folder, the queue in the data root, a lane registry over a lane backing, and an API client for a server.
/// </summary>
internal sealed class OutboundEngineFixture : IAsyncDisposable
{
    private readonly FileContractFixture _files;

    private OutboundEngineFixture(FileContractFixture files, RpQueueDatabase queue, RpApiClient api, OutboundEngineOptions? options)
    {
        _files = files;
        Queue = queue;
        // The key is stored under the company id before the engine is built, and Caller presents
        // the same key, so control calls act as that company.
        Secrets.Keys[_files.Company.CompanyId] = Key;
        Engine = new OutboundEngine(queue, Layout, _files.Fs, api, Secrets, Alerts, Lanes, Time,
            NullLogger<OutboundEngine>.Instance, options);
    }

    /// <summary>
    /// A fresh key per fixture keeps tests from sharing credentials.
    /// </summary>
    public SecretString Key { get; } = new("key-" + Guid.NewGuid().ToString("N"));

    public SettingsFixture.MemorySecrets Secrets { get; } = new();

    public RecordingNotifier Alerts { get; } = new();

    public OutboundLaneRegistry Lanes { get; } = new(new MemoryLaneStateBacking());

    public RpQueueDatabase Queue { get; }

    public OutboundEngine Engine { get; }

    public FileContractLayout Layout => _files.Layout;

    public Microsoft.Extensions.Time.Testing.FakeTimeProvider Time => _files.Time;

    public ApiCaller Caller => new(_files.Company.CompanyId, Key, _files.Company.Mode);

    /// <summary>An engine whose client talks to <paramref name="server"/>, or through <paramref name="handler"/>.</summary>
    public static async Task<OutboundEngineFixture> StartAsync(RpServerHost? server, HttpMessageHandler? handler = null,
        OutboundEngineOptions? options = null)
    {
        // With a server, its client is used and the handler is ignored. Otherwise the handler
        // answers the requests, and the base URL only shapes their paths.
        var api = server?.Client ?? new RpApiClient(new RpApiOptions { BaseUrl = new Uri("https://127.0.0.1:1/") },
            ApiRateState.CreateDefault(TimeProvider.System), TimeProvider.System, handler);
        var files = new FileContractFixture();
        // The queue lives under the temporary data root, so disposing the files removes it too.
        var queue = await RpQueueDatabase.OpenAsync(Path.Join(files.Layout.DataRoot, "queue", "queue.db"), CancellationToken.None);
        return new OutboundEngineFixture(files, queue, api, options);
    }

    /// <summary>Drops a file into the PU branch's OUTBOUND folder.</summary>
    public void Drop(string name, string content) => _files.Drop(name, content);

    /// <summary>Two rounds a stability window apart: the first sees the dropped files, the second claims them.</summary>
    public async Task SettleAsync()
    {
        // The first round only sees the dropped files. They are claimed once the stability window
        // has passed.
        await Engine.RunRoundAsync(CancellationToken.None);
        Time.Advance(Layout.Options.StabilityWindow);
        await Engine.RunRoundAsync(CancellationToken.None);
    }

    /// <summary>Drops INV-1, starts the engine and runs it until the document is sent; returns the server's id.</summary>
    public async Task<string?> SendAsync()
    {
        Drop("INV-1.xml", FileContractFixture.Invoice());
        await Engine.StartAsync(CancellationToken.None);
        await SettleAsync();
        // DocumentId stays null when the server never accepted the document.
        return (await RowAsync()).DocumentId;
    }

    /// <summary>The queue row of the first queued document.</summary>
    public async Task<OutboundItemRow> RowAsync()
    {
        await using var reader = await Queue.OpenReaderAsync(CancellationToken.None);
        // A fresh database gives the first inserted row id 1. These tests queue a single document,
        // and a missing row fails on use.
        return (await OutboundItemRepository.FindByIdAsync(reader, 1, CancellationToken.None))!;
    }

    /// <summary>The files of a master folder, relative to it, in order.</summary>
    public string[] Files(MasterFolder folder)
    {
        var root = Layout.MasterDirectory(folder);
        // A missing folder yields an empty list. Work-folder entries are skipped, separators are
        // normalised to '/', and ordinal order makes the result comparable with literal arrays.
        return Directory.Exists(root)
            ? [.. Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => !f.Contains(FileContractLayout.WorkFolderName, StringComparison.Ordinal))
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order(StringComparer.Ordinal)]
            : [];
    }

    public async ValueTask DisposeAsync()
    {
        // The engine is stopped first, then SQLite pools are cleared so no pooled connection keeps
        // the queue file open while the temporary folder is deleted.
        Engine.Dispose();
        SqliteConnection.ClearAllPools();
        _files.Dispose();
        await Task.CompletedTask;
    }
}
