/*
 * Runs the whole engine in a generic host over a temporary folder. The pipe is reached through
 * IpcClient, secrets are kept in memory, and exit codes are recorded instead of ending the
 * process. The tests cover a start with no settings, and settings sent over the pipe that start
 * workers exchanging files with an in-test RP server. They also cover degraded starts over a bad
 * settings file or a foreign root lease, and a start refused over a newer queue database. When a
 * test passes a fake clock, Until drives it forward.
 */
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Engine;
using Lanmedor.FileContract;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tests.FileContract;
using Lanmedor.Tests.RpServer;
using Lanmedor.Tests.Settings;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;

namespace Lanmedor.Tests.Engine;

/// <summary>
/// The engine as a start assembles it: <c>AddResidentAgent</c> and <see cref="ResidentAgentService"/> in a generic host over
/// a temporary data root, an in-test key store, and the pipe reached through <see cref="IpcClient"/> as the tray reaches it.
/// </summary>
public sealed class ResidentAgentRuntimeTests : IDisposable
{
    private const string CompanyId = "company-1";
    private const string Dic = FileContractFixture.Dic;
    private const string Receiver = "0245:" + Dic;
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own data and ERP folders.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("engine-").FullName;
    /// <summary>
    /// Twelve hex characters of a new GUID, so that each test listens on its own pipe.
    /// </summary>
    private readonly string _pipe = "rp-engine-" + Guid.NewGuid().ToString("N")[..12];
    private readonly ExitCodes _exit = new();

    private string DataRoot => Path.Join(_temp, "data");

    private string Root => Path.Join(_temp, "erp");

    public void Dispose()
    {
        // Pooled SQLite connections may still hold the queue files open, so they are cleared
        // before the folder is removed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task Without_settings_the_engine_serves_the_pipe_with_no_workers_and_stops_with_it()
    {
        // No time provider is given, so the engine runs on its own clock.
        using var host = Build();
        await host.StartAsync();
        var runtime = host.Services.GetRequiredService<ResidentAgentRuntime>();

        await using (var client = await ConnectAsync())
        {
            var state = await client.GetStateAsync(None);
            var settings = (await client.GetSettingsAsync(None)).Settings;
            // With no settings file there are no companies, no degraded reason and no root.
            Assert.Equal((0, null, null), (state.Companies.Count, state.DegradedReasonCode, settings.Root));
        }

        // No workers exist, even though the pipe was served.
        Assert.Null(runtime.Workers);
        await host.StopAsync();
        // A normal stop neither requests exit nor records an exit code.
        Assert.False(runtime.ExitRequested.IsCompleted);
        Assert.Empty(_exit.Recorded);
        // After the stop, connecting fails because nothing serves the pipe any more.
        await Assert.ThrowsAnyAsync<Exception>(() => IpcClient.ConnectAsync(_pipe, TimeSpan.FromMilliseconds(300), None));
    }

    [Fact]
    public async Task A_settings_change_over_the_pipe_starts_the_workers_that_send_and_receive_documents_and_write_health()
    {
        // An inbound invoice is queued for the receiver before the engine starts, so the workers
        // have something to fetch.
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        (await server.Control(caller, HttpMethod.Post, $"inbound?sender=0245:1111111111&receiver={Receiver}",
            new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(FileContractFixture.Invoice("INV-7"))))).EnsureSuccessStatusCode();
        // The fake clock starts at the real present, so timestamps stay current while the test
        // steps time.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var host = Build(time, server.BaseAddress.ToString());
        await host.StartAsync();
        var runtime = host.Services.GetRequiredService<ResidentAgentRuntime>();
        // The ERP root must exist before the settings point at it.
        Directory.CreateDirectory(Root);

        await using var client = await ConnectAsync();
        var current = (await client.GetSettingsAsync(None)).Settings;
        // The root, one company, one routing rule and that company's key are proposed together;
        // the key travels beside the settings, not inside them.
        var proposed = await client.ProposeChangeAsync(new ProposeChangeRequest(current with
        {
            Root = Root,
            Companies = [SettingsFixture.Company(CompanyId, Dic)],
            Routing = [SettingsFixture.Rule(Receiver, CompanyId, ModuleId.PU, Dic)],
        }, [new KeyChangeWire(CompanyId, caller.Key.Reveal())]), None);
        // Confirming needs the change id and summary hash that the proposal returned. The first
        // confirmed change gives settings version 1 with no refusal.
        var confirmed = await client.ConfirmChangeAsync(new ConfirmChangeRequest(proposed.Proposal!.ChangeId, proposed.Proposal.SummaryHash), None);
        Assert.Equal((1L, null), (confirmed.SettingsVersion, confirmed.RefusalCode));

        // The test writes files only after the workers own the root lease.
        await Until(() => runtime.Workers?.Lease.State == RootOwnership.Owned, time);
        // Outbound files go under OUTBOUND, then the module, then the tax id folder.
        string outbound = Path.Join(Root, "OUTBOUND", "PU", Dic);
        Directory.CreateDirectory(outbound);
        File.WriteAllText(Path.Join(outbound, "INV-1.xml"), FileContractFixture.Invoice());
        // Done when the sent file is under SENT, the queued invoice is written under INBOUND, and
        // the health file exists in the data root.
        await Until(() => Files("SENT").Length == 1 && Files("INBOUND").Length == 1
            && File.Exists(Path.Join(DataRoot, FileContractLayout.HealthFileName)), time);

        Assert.EndsWith("INV-1.xml", Files("SENT")[0]);
        Assert.Equal(FileContractFixture.Invoice("INV-7"), File.ReadAllText(Files("INBOUND")[0]));
        Assert.Contains(CompanyId, File.ReadAllText(Path.Join(DataRoot, FileContractLayout.HealthFileName)));
        Assert.Equal([CompanyId], (await client.GetStateAsync(None)).Companies.Select(c => c.CompanyId));

        // A change that rebuilds the workers keeps the engine's last successful connection and transfer.
        var sent = runtime.Workers!;
        // Waits until the first workers record a transfer time, so there is a time to carry over.
        await Until(() => sent.LastHealth?.LastSuccessfulTransferAtUtc is not null, time);
        // Changing only the scan interval, with no key changes, is enough to rebuild the workers.
        var rescan = await client.ProposeChangeAsync(new ProposeChangeRequest(
            (await client.GetSettingsAsync(None)).Settings with { ScanIntervalSeconds = 10 }, []), None);
        await client.ConfirmChangeAsync(new ConfirmChangeRequest(rescan.Proposal!.ChangeId, rescan.Proposal.SummaryHash), None);
        // Waits for a different workers instance that has produced its own health.
        await Until(() => runtime.Workers is { LastHealth: not null } rebuilt && rebuilt != sent, time);
        var state = await client.GetStateAsync(None);
        Assert.NotNull(state.LastSuccessfulConnectionAtUtc);
        Assert.NotNull(state.LastSuccessfulTransferAtUtc);
        using var health = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Join(DataRoot, FileContractLayout.HealthFileName)));
        // The rebuilt health file still has the last transfer time, as a string.
        Assert.Equal(System.Text.Json.JsonValueKind.String, health.RootElement.GetProperty("lastSuccessfulTransferAtUtc").ValueKind);
        await host.StopAsync();
        Assert.Empty(_exit.Recorded);
    }

    /// <summary>
    /// Each row breaks one thing: an empty JSON object as the settings file, or a lease file in the
    /// root held by another host.
    /// </summary>
    [Theory]
    [InlineData("settings", EngineCodes.SettingsInvalid)]
    [InlineData("lease", "root_owned_elsewhere")]
    public async Task A_start_over_an_invalid_settings_file_or_a_foreign_root_serves_the_pipe_degraded(string bad, string code)
    {
        string config = Directory.CreateDirectory(Path.Join(DataRoot, "config")).FullName;
        if (bad == "settings")
        {
            File.WriteAllText(Path.Join(config, SettingsStore.FileName), "{}");
        }
        else
        {
            Directory.CreateDirectory(Root);
            // Valid settings are saved through the production store, so that only the lease is
            // wrong.
            await new SettingsStore(new PhysicalFileSystem(), config, SettingsValidationOptions.Production).SaveAsync(
                SettingsDefaults.Create("https://localhost:1/", "https://localhost:1/") with
                {
                    Root = Root, Companies = [SettingsFixture.Company(CompanyId, Dic)],
                }, None);
            // With $$, single braces stay literal JSON and only double braces interpolate.
            File.WriteAllText(Path.Join(Root, RootOwnerLease.FileName),
                $$"""{"schemaVersion":"1.0","installationId":"{{new string('b', 32)}}","host":"other-host","heartbeat":7}""");
        }

        using var host = Build();
        await host.StartAsync();
        await using var client = await ConnectAsync();
        GetStateResult state = await client.GetStateAsync(None);
        // The degraded reason may appear only after the start, so the state is polled up to 200
        // times, 50 ms apart.
        for (int i = 0; state.DegradedReasonCode is null && i < 200; i++)
        {
            await Task.Delay(50);
            state = await client.GetStateAsync(None);
        }

        Assert.Equal(code, state.DegradedReasonCode);
        // Only the settings failure lists details.
        Assert.Equal(bad == "settings", state.DegradedDetails is { Count: > 0 });
        string lease = Path.Join(Root, RootOwnerLease.FileName);
        // The foreign lease is left in place, not taken over. In the settings row, neither the
        // root nor a lease exists.
        Assert.Equal(bad == "lease", File.Exists(lease) && File.ReadAllText(lease).Contains("other-host"));
        await host.StopAsync();
        Assert.Empty(_exit.Recorded);
    }

    [Fact]
    public async Task A_queue_database_newer_than_the_build_refuses_the_start_with_its_exit_code()
    {
        // Sets the SQLite user_version so the queue database reads as newer than this build.
        string queue = Directory.CreateDirectory(Path.Join(DataRoot, "queue")).FullName;
        await using (var connection = new SqliteConnection($"Data Source={Path.Join(queue, "queue.db")}"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version = 99;";
            await command.ExecuteNonQueryAsync();
        }

        using var host = Build();
        await host.StartAsync();
        // The engine ends the host by itself; the token bounds the wait at twenty seconds.
        await host.WaitForShutdownAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);

        // Exactly one exit code is recorded: the queue-refused one.
        Assert.Equal([ResidentAgentRuntime.QueueRefusedExitCode], _exit.Recorded);
    }

    /// <summary>
    /// Registers the fake clock when one is given, plus the in-memory secret store and the
    /// exit-code recorder, before AddResidentAgent.
    /// </summary>
    private IHost Build(TimeProvider? time = null, string server = "https://localhost:1/")
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        if (time is not null)
            builder.Services.AddSingleton(time);
        builder.Services.AddSingleton<ISecretStore>(new SettingsFixture.MemorySecrets());
        builder.Services.AddSingleton<IProcessExitCode>(_exit);
        builder.Services.AddResidentAgent(new ResidentAgentOptions
        {
            DataRoot = DataRoot,
            ProductVersion = "1.0.0",
            DefaultServerUrl = server,
            DefaultPortalUrl = server,
            PipeName = _pipe,
        });
        return builder.Build();
    }

    private Task<IpcClient> ConnectAsync() => IpcClient.ConnectAsync(_pipe, TimeSpan.FromSeconds(10), None);

    /// <summary>
    /// A missing folder counts as empty, and XML files are found in all subfolders.
    /// </summary>
    private string[] Files(string master) => Directory.Exists(Path.Join(Root, master))
        ? [.. Directory.GetFiles(Path.Join(Root, master), "*.xml", SearchOption.AllDirectories)]
        : [];

    /// <summary>Moves the engine's clock a second at a time until <paramref name="done"/> holds.</summary>
    private static async Task Until(Func<bool> done, FakeTimeProvider time)
    {
        // At most 400 steps of one second each, with a 50 ms real pause after each step so
        // background work can run.
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 400, "not reached in time");
            time.Advance(TimeSpan.FromSeconds(1));
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Collects exit codes so a test can check them instead of the process ending.
    /// </summary>
    private sealed class ExitCodes : IProcessExitCode
    {
        public List<int> Recorded { get; } = [];

        public void Record(int exitCode) => Recorded.Add(exitCode);
    }
}
