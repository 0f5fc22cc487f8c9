using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lanmedor.Engine;

/// <summary>
/// The Resident Agent Engine as a generic host service.
/// <see cref="ExecuteAsync"/> drives <see cref="ResidentAgentRuntime.StartAsync"/>,
/// then waits for <see cref="ResidentAgentRuntime.ExitRequested"/>. A deliberate
/// self-stop hands its exit code to <see cref="IProcessExitCode"/> and stops the
/// host. Knows nothing about the SCM.
/// </summary>
public sealed partial class ResidentAgentService : BackgroundService
{
    private readonly ResidentAgentRuntime runtime;
    private readonly IHostApplicationLifetime lifetime;
    private readonly ILogger<ResidentAgentService> logger;
    private readonly IProcessExitCode exitCode;

    public ResidentAgentService(
        ResidentAgentRuntime runtime,
        IHostApplicationLifetime lifetime,
        ILogger<ResidentAgentService> logger,
        IProcessExitCode exitCode)
    {
        this.runtime = runtime;
        this.lifetime = lifetime;
        this.logger = logger;
        this.exitCode = exitCode;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await runtime.StartAsync(stoppingToken).ConfigureAwait(false);
            var code = await runtime.ExitRequested.WaitAsync(stoppingToken).ConfigureAwait(false);
            LogExitRequested(code);
            exitCode.Record(code);
            lifetime.StopApplication();
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal host-driven shutdown.
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Surface the failure and make the process exit non-zero so the
            // supervisor's recovery policy applies.
            LogStartFailed(exception.GetType().Name);
            exitCode.Record(1);
            lifetime.StopApplication();
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        await runtime.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    // Log fields are class NAMES and counts only. The exception MESSAGE is omitted:
    // it may echo caller content, so only the TYPE is logged.
    [LoggerMessage(EventId = 13601, Level = LogLevel.Warning,
        Message = "The engine asked the process to end with exit code {ExitCode}")]
    private partial void LogExitRequested(int exitCode);

    [LoggerMessage(EventId = 13602, Level = LogLevel.Critical,
        Message = "The engine could not start ({ExceptionType}); exiting non-zero")]
    private partial void LogStartFailed(string exceptionType);
}
