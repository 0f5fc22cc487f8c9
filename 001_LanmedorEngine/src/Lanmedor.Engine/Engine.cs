using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Lanmedor.Api.Transport;
using Lanmedor.Engine.Monitoring.Watchdog;

namespace Lanmedor.Engine;

/// <summary>
/// A named worker loop that the watchdog can restart: each restart cancels the running loop and launches a new one.
/// </summary>
internal sealed partial class Worker
{
  private readonly Func<Action, CancellationToken, Task> _body;
  private readonly Lock _gate = new();
  private readonly CancellationToken _stopping;
  private readonly WorkerWatchdog _watchdog;
  private readonly ILogger _logger;
  private CancellationTokenSource _cts;

  private int _restarts;
  private Task _task = Task.CompletedTask;

  public Worker(string name,
    Func<Action, CancellationToken, Task> body,
    WorkerWatchdog watchdog,
    ILogger logger,
    CancellationToken stopping)
  {
    Name = name;
    _body = body;
    _stopping = stopping;
    _watchdog = watchdog;
    _logger = logger;
  }

  public string Name { get; }

  public int Restarts => Volatile.Read(ref _restarts);

  public void Start()
  {
    _watchdog.Register(Name, RestartAsync);
    Launch();
  }

  public async Task StopAsync(TimeSpan timeout, TimeProvider time)
  {
    Task task;
    lock (_gate)
    {
      _cts?.Cancel();
      task = _task;
    }

    try
    {
      await task.WaitAsync(timeout, time).ConfigureAwait(false);
    }
    catch (TimeoutException)
    {
      LogStopTimedOut(Name);
    }
    catch (OperationCanceledException)
    {
    }
  }

  private Task RestartAsync(CancellationToken cancellationToken)
  {
    Interlocked.Increment(ref _restarts);
    lock (_gate)
      _cts?.Cancel();

    Launch();
    return Task.CompletedTask;
  }

  private void Launch()
  {
    lock (_gate)
    {
      var cts = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
      _cts = cts;
      _task = RunAsync(cts.Token);
    }
  }

  private async Task RunAsync(CancellationToken cancellationToken)
  {
    // Off the caller's thread, so the caller of Start is not caught up in the loop.
    await Task.Yield();

    // A transfer's progress is its heartbeat: the connection may be quiet for a while,
    // yet each block that goes through is proof that the worker is not hung.
    void BeatOnTransfer() => _watchdog.Heartbeat(Name);

    try
    {
      using var _ = TransferProgress.Observe(BeatOnTransfer);
      await _body(BeatOnTransfer, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // A cancellation meant to stop the worker, or to restart it.
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      // A worker that dies silently would leave the traffic stopped with nothing saying why.
      // One line, naming the exception type only.
      if (_logger.IsEnabled(LogLevel.Error))
        LogLoopEnded(Name, exception.GetType().Name);
    }
  }

  [LoggerMessage(EventId = 13101,
                 Level = LogLevel.Error,
                 Message = "Worker {Worker} loop ended by {ExceptionType}; the watchdog will restart it")]
  private partial void LogLoopEnded(string worker, string exceptionType);

  [LoggerMessage(EventId = 13102,
                 Level = LogLevel.Warning,
                 Message = "Worker {Worker} did not stop within the stop timeout; let go of it")]
  private partial void LogStopTimedOut(string worker);
}
