using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Lanmedor.Contracts;
using Lanmedor.Core.Disk;
using Lanmedor.Engine;
using Lanmedor.Engine.Monitoring.Disk;
using Lanmedor.Service.Windows.Disk;
using Serilog.Events;

namespace Lanmedor.Service.Windows;

/// <summary>
/// Refusing to START: the reason is written to stderr, logged and recorded in
/// a health snapshot under the secured data root, and the process exits in a
/// shape that tells a retryable refusal apart from a permanent one.
///
/// <para>A permanent refusal under the service control manager ends as a
/// NORMAL stop: the host is started only to stop again at once, so nothing is
/// restarted for a requirement that cannot be met. Every other refusal exits
/// with <see cref="TransientExitCode"/>.</para>
/// </summary>
public static partial class StartRefusal
{
    /// <summary>
    /// Exit code for a start that may be RE-ISSUED.
    /// </summary>
    public const int TransientExitCode = 2;

    /// <summary>Code recorded for a failure that carries no closed code of its own.</summary>
    public const string UnexpectedCode = "service_start_failed";

    /// <summary>
    /// Whether a refusal is PERMANENT. Only a code named in
    /// <see cref="PermanentCodes"/> is; anything else, unknown codes included,
    /// is transient.
    /// </summary>
    public static bool IsPermanent(string code) => PermanentCodes.Contains(code);

    /// <summary>
    /// Maps a startup failure onto a bounded vocabulary so the health file never
    /// carries an unbounded string. An <c>InvalidOperationException</c> message IS
    /// the code when it has the shape of one.
    /// </summary>
    public static string CodeOf(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        return exception is InvalidOperationException && exception.Message is { } message && IsClosedCode(message)
            ? message
            : UnexpectedCode;
    }

    /// <summary>
    /// <c>health.json</c> against a root the service refused to start under.
    ///
    /// <para>The refusal HAS to be witnessed somewhere: a refused start is
    /// precisely the case where a monitor would otherwise see Stopped and have
    /// nothing to distinguish "refused" from "never installed". This is a
    /// snapshot; the engine overwrites it once it starts.</para>
    /// </summary>
    public static HealthV1 Health(string code, string productVersion, DiskCheck dataVolume, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(dataVolume);

        HealthVolumeV1 volume = new()
        {
            FreeBytes = dataVolume.FreeBytes,
            FreePercent = dataVolume.FreePercent,
            DiskLevel = DiskMonitor.ToWire(dataVolume.Level),
            MeasuredAtUtc = dataVolume.MeasuredAtUtc
        };

        return new HealthV1
        {
            GeneratedAtUtc = nowUtc,
            ServiceState = ServiceState.Stopped,
            RpVersion = productVersion,
            LastSuccessfulConnectionAtUtc = null,
            LastSuccessfulTransferAtUtc = null,
            QueueSize = 0,
            OldestItemAgeSeconds = null,
            LastErrorCode = code,
            Volumes = new HealthVolumesV1 { Root = volume, RpData = volume },
            Companies = Array.Empty<HealthCompanyV1>(),
            SelfCheck = null
        };
    }

    /// <summary>
    /// The whole refusal path: stderr, the recorded state, and the exit code.
    ///
    /// <para>A transient refusal, and any refusal outside a Windows service,
    /// returns <see cref="TransientExitCode"/>. A permanent refusal under the
    /// service control manager runs a host that stops at once and returns 0.</para>
    /// </summary>
    public static async Task<int> ReportAsync(string[] args, DataRootLayout? securedLayout, string code)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);

        await Console.Error.WriteLineAsync($"Resident Agent start refused: {code}").ConfigureAwait(false);

        if (securedLayout is not null)
        {
            Record(securedLayout, code);
        }

        if (!IsPermanent(code) || !WindowsServiceHelpers.IsWindowsService())
        {
            return TransientExitCode;
        }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(static options => options.ServiceName = WindowsServiceRegistration.ServiceName);
        builder.Logging.ClearProviders();
        builder.Services.AddHostedService<StopAtOnce>();

        IHost host = builder.Build();

        try
        {
            await host.RunAsync().ConfigureAwait(false);
            return 0;
        }
        finally
        {
            host.Dispose();
        }
    }

    private static void Record(DataRootLayout layout, string code)
    {
        try
        {
            using (ILoggerFactory factory = LoggerFactory.Create(builder =>
                RpLogging.AddResidentAgentFileLog(builder, layout.LogsDirectory, LogEventLevel.Information)))
            {
                LogRefused(factory.CreateLogger(typeof(StartRefusal).FullName ?? "StartRefusal"), code);
            }

            DateTimeOffset nowUtc = TimeProvider.System.GetUtcNow();

            DiskMonitor monitor = new(
                OperatingSystem.IsWindows() ? new WindowsVolumeInfo() : new DriveInfoVolumeInfo(),
                DiskThresholds.Default,
                TimeProvider.System);

            DiskCheck dataVolume = monitor.Check(DiskVolume.RpData, layout.Root);
            Version version = typeof(StartRefusal).Assembly.GetName().Version ?? new Version(0, 0, 0);
            byte[] bytes = ContractJson.Serialize(Health(
                code,
                $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}",
                dataVolume,
                nowUtc));

            // Validated for the same reason the engine's own document is: an
            // invalid document could otherwise stop a reader from seeing a
            // refusal at all.
            if (!ContractValidator.Validate(ContractSchema.HealthV1, bytes).IsValid)
            {
                return;
            }

            // Beside the layout it describes: the layout is what proved this
            // root deserves to be trusted, so the witness lives under it rather
            // than in whatever directory the process happened to be started from.
            string path = Path.Join(layout.Root, "health.json");
            string temporary = path + ".tmp";

            using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or Win32Exception)
        {
            // Must never replace the exit code the operator is shown: a refused
            // start with no health file to read is still a refused start.
        }
    }

    /// <summary>
    /// Only a code NAMED here is treated as permanent.
    /// </summary>
    private static readonly HashSet<string> PermanentCodes = new(StringComparer.Ordinal)
    {
        "build_url_not_https",
        "build_pin_invalid",
        "data_root_reparse_point",
        "entropy_invalid"
    };

    /// <summary>
    /// <c>[a-z][a-z0-9_]{0,63}</c> exactly.
    /// </summary>
    private static bool IsClosedCode(string text)
    {
        int length = text.Length;

        return length is > 0 and <= 64
            && text[0] is >= 'a' and <= 'z'
            && text.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_');
    }

    [LoggerMessage(
        EventId = 14201,
        Level = LogLevel.Critical,
        Message = "Service start refused: {Code}")]
    private static partial void LogRefused(ILogger logger, string code);

    /// <summary>
    /// Lets a refusal come back from <c>RunAsync</c> as a normal stop instead
    /// of tearing the process down.
    /// </summary>
    private sealed class StopAtOnce : IHostedService
    {
        private readonly IHostApplicationLifetime lifetime;

        public StopAtOnce(IHostApplicationLifetime lifetime)
        {
            this.lifetime = lifetime;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            lifetime.StopApplication();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
