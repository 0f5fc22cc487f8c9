using System.CodeDom.Compiler;
using System.IO.Pipes;
using Lanmedor.Settings;
using Microsoft.Extensions.Logging;

namespace Lanmedor.Ipc;

/// <summary>
/// The <c>WELVIVEL.ResidentAgent.v1</c> named pipe server (US-201). Started once the service host is fully built (ADR-191) and stopped gracefully on host shutdown: the accept loop is cancelled, then <see cref="DisposeAsync"/> waits for in-flight connections (bounded by the host's shutdown timeout). Concurrent connections are served up to the pipe server's maximum instance count.
/// </summary>
public sealed partial class IpcServer : IAsyncDisposable
{
    /// <summary>The initial wait before retrying a failed accept or a denied create; doubles per consecutive failure up to <see cref="MaxBackOff"/>.</summary>
    public static readonly TimeSpan MinBackOff = TimeSpan.FromMilliseconds(100);

    /// <summary>The wait ceiling for the accept self-heal back-off, reached within about seven consecutive failures.</summary>
    public static readonly TimeSpan MaxBackOff = TimeSpan.FromSeconds(5);

    private const string AcceptRetryCode = "ipc_accept_retry";

    private readonly string _pipeName;
    private readonly IPipeSecurityFactory _security;
    private readonly ICallerIdentityProvider _identity;
    private readonly string _machineName;
    private readonly SettingsIpcHandler _settingsHandler;
    private readonly IRpStateProvider _state;
    private readonly ICompanyKeyTester _keyTester;
    private readonly ICompanyBreakerControl _breaker;
    private readonly IUpdatePostponeControl _update;
    private readonly IRpNotificationSource _notifications;
    private readonly IRpDiagnostics _diagnostics;
    private readonly IAccessAdministration _administration;
    private readonly IpcAccessControl _access;
    private readonly int _maxInstances;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<Task> _connections = [];
    private readonly Lock _connectionsGate = new();

    /// <summary>Held across creating a pipe instance to the disposing one, so a disposed instance is never counted live.</summary>
    private readonly Lock _instancesGate = new();
    private int _liveInstances;
    private string? _faultCode;
    private Task? _acceptLoop;

    /// <summary>`administration` defaults to the standing <see cref="NoAccessAdministration"/> (ADR-201) for unit tests.</summary>
    public IpcServer(
        IPipeSecurityFactory security,
        ICallerIdentityProvider identity,
        SettingsIpcHandler settingsHandler,
        IRpStateProvider state,
        ICompanyKeyTester keyTester,
        ICompanyBreakerControl breaker,
        IUpdatePostponeControl update,
        IRpNotificationSource notifications,
        IRpDiagnostics diagnostics,
        IpcAccessControl access,
        string pipeName = "WELVIVEL.ResidentAgent.v1",
        string? machineName = null,
        int maxInstances = 128,
        TimeProvider? time = null,
        ILogger<IpcServer>? logger = null,
        IAccessAdministration? administration = null)
    {
        ArgumentNullException.ThrowIfNull(security);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(settingsHandler);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(keyTester);
        ArgumentNullException.ThrowIfNull(breaker);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(notifications);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(access);
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        // At least one pipe instance is needed for the server to accept anything.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxInstances, 1);
        _security = security;
        _identity = identity;
        _settingsHandler = settingsHandler;
        _state = state;
        _keyTester = keyTester;
        _breaker = breaker;
        _update = update;
        _notifications = notifications;
        _diagnostics = diagnostics;
        _access = access;
        _administration = administration ?? NoAccessAdministration.Instance;
        _pipeName = pipeName;
        _machineName = string.IsNullOrWhiteSpace(machineName) ? Environment.MachineName : machineName;
        _maxInstances = maxInstances;
        _time = time ?? TimeProvider.System;
        // The cast gives both operands a common type, since NullLogger is not an
        // ILogger<IpcServer>.
        _logger = (ILogger?)logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>The machine-readable code when the pipe is no longer secure — another process squats the pipe name — or <see langword="null"/> while it is; the accept loop keeps self-healing, so the fault clears by itself when the cause is removed.</summary>
    public string? FaultCode => Volatile.Read(ref _faultCode);

    /// <summary>Raised on the accept-loop task when <see cref="FaultCode"/> transitions, either way. Fires once per transition — never on a retry that changes nothing — and must not block.</summary>
    public event EventHandler? FaultChanged;

    /// <summary>Begins accepting connections; connections are then handled concurrently until the server is disposed.</summary>
    public void Start()
    {
        if (_acceptLoop is not null)
        {
            throw new InvalidOperationException("IpcServer.Start was already called.");
        }

        // The loop runs on the _stopping token, so only DisposeAsync ends it.
        _acceptLoop = AcceptLoopAsync(_stopping.Token);
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        int failures = 0;
        NamedPipeServerStream? listening = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // ??= keeps an instance already prepared by a catch branch or after the last
                // connection. firstOfStreak is true only before any failure, so a failure streak
                // logs once.
                listening ??= TryCreateInstance(firstOfStreak: failures == 0);
                if (listening is null)
                {
                    // An unexpected fault or a squatting process — never a fault that exits the loop, so connections self-heal.
                    await BackOffAsync(++failures, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                NamedPipeServerStream pipe = listening;
                // Ownership moves to pipe. Clearing listening keeps the finally block from
                // releasing an instance that a catch branch or the connection task releases.
                listening = null;
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // listening is null here, so finally releases nothing more.
                    ReleaseInstance(pipe);
                    return;
                }
                catch (IOException)
                {
                    // A client that arrives and leaves between the instance's creation and this call is routine — never a pipe fault. A fresh instance is created before this one is released, so the name stays held.
                    listening = TryCreateInstance(firstOfStreak: false);
                    ReleaseInstance(pipe);
                    continue;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // As in the IOException branch, the new instance is created before the old one
                    // is released, so the name stays held. This branch also logs and backs off.
                    listening = TryCreateInstance(firstOfStreak: false);
                    ReleaseInstance(pipe);
                    LogAcceptRetry(_logger, AcceptRetryCode, ex.GetType().Name);
                    await BackOffAsync(++failures, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // A working connection ends the failure streak; if no further instance can be created, the bounded wait below applies.
                failures = 0;
                // firstOfStreak is true because the streak was just reset.
                listening = TryCreateInstance(firstOfStreak: true);
                Task connection = RunConnectionAsync(pipe, cancellationToken);
                lock (_connectionsGate)
                {
                    // Pruning finished tasks stops the list from growing with every connection
                    // served. It runs under the gate because DisposeAsync snapshots the list.
                    _connections.RemoveAll(t => t.IsCompleted);
                    _connections.Add(connection);
                }

                if (listening is null)
                {
                    // The next iteration retries creation through ??= after this wait.
                    await BackOffAsync(++failures, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Cancellation during a back-off can leave a prepared instance here. Releasing it
            // returns its slot in the live count.
            if (listening is not null)
            {
                ReleaseInstance(listening);
            }
        }
    }

    /// <summary>Creates a pipe instance under the injected ACL posture, tracking the live count; `null` when creation failed — a squatting process when nothing is live, otherwise an unexpected fault. The pipe-name check sits inside the same gate that counts instances, so a disposed instance is never counted as a live squatter.</summary>
    private NamedPipeServerStream? TryCreateInstance(bool firstOfStreak)
    {
        NamedPipeServerStream? instance = null;
        string exceptionType = string.Empty;
        bool nothingLive;
        using (_instancesGate.EnterScope())
        {
            // With no instance of our own live, a creation failure can only come from another
            // holder of the name. The same flag goes to the factory.
            nothingLive = _liveInstances == 0;
            try
            {
                instance = _security.CreateServerStream(_pipeName, _maxInstances, nothingLive);
                // The count rises only after creation succeeds, inside the same gate that
                // ReleaseInstance uses.
                _liveInstances++;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                exceptionType = ex.GetType().Name;
            }
        }

        if (instance is not null)
        {
            // Any successful create clears a squat fault. SetFault raises FaultChanged only if a
            // fault was set.
            SetFault(null);
            return instance;
        }

        if (nothingLive)
        {
            // Another resident (or any local process) holds this pipe name with its own ACL. Nobody is served on it — never fall back to an unprotected pipe, and say so loudly so operators and diagnostics see a dead resident.
            if (SetFault("ipc_pipe_squatted"))
            {
                LogPipeSquatted(_logger, "ipc_pipe_squatted", exceptionType);
            }
        }
        else if (firstOfStreak)
        {
            // With instances live, only the first failure of a streak is logged, so repeated
            // retries do not flood the log.
            LogAcceptRetry(_logger, AcceptRetryCode, exceptionType);
        }

        return null;
    }

    /// <summary>Records the pipe's security posture; raises <see cref="FaultChanged"/> only on an actual transition.</summary>
    private bool SetFault(string? code)
    {
        // Exchange returns the prior value. An ordinal match means nothing changed. Example: null
        // to "ipc_pipe_squatted" raises the event, and a second squat does not.
        if (string.Equals(Interlocked.Exchange(ref _faultCode, code), code, StringComparison.Ordinal))
        {
            return false;
        }

        // Handlers run synchronously on the accept loop, so a slow handler stalls accepting.
        FaultChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Disposes a pipe instance and frees its slot, holding the gate across both so the count never transiently includes it; a disposed surface is then recoverable, never a "squat".</summary>
    private void ReleaseInstance(NamedPipeServerStream pipe)
    {
        using (_instancesGate.EnterScope())
        {
            // Dispose and decrement share one gate, so TryCreateInstance never sees a count that
            // includes a disposed instance.
            pipe.Dispose();
            _liveInstances--;
        }
    }

    /// <summary>Waits 100 ms, doubling per consecutive failure up to about 5 s; `false` when the wait was cancelled by shutdown.</summary>
    private async Task<bool> BackOffAsync(int failures, CancellationToken cancellationToken)
    {
        int shift = Math.Min(failures - 1, 16); // 100 ms × 2^16 ≈ 1.8 h, already past the ceiling; the shift stays far below overflow.
        // Failures 1 to 6 wait 100, 200, 400, 800, 1600 and 3200 ms. The seventh would be 6.4 s
        // and is capped at 5 s.
        TimeSpan delay = TimeSpan.FromTicks(Math.Min(MinBackOff.Ticks << shift, MaxBackOff.Ticks));
        try
        {
            // Using the injected TimeProvider lets tests advance a fake clock instead of really
            // waiting.
            await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is swallowed here. The loop's while condition is what ends the loop.
            return false;
        }
    }

    /// <summary>Frees the connection's pipe instance on any exit, including a cancellation of this task that the handler's own disposal never sees.</summary>
    private async Task RunConnectionAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        try
        {
            // The finally block below runs after the handler's disposal, and still runs if the
            // handler's constructor throws.
            await using var handler = new IpcConnectionHandler(pipe, _identity, _machineName, _settingsHandler, _state, _keyTester, _breaker, _update, _notifications, _diagnostics, _access, _time, _logger, _administration);
            try
            {
                await handler.HandleAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // The peer went away mid-stream; nothing to salvage on this connection.
            }
        }
        finally
        {
            ReleaseInstance(pipe);
        }
    }

    [LoggerMessage(EventId = 7001, Level = LogLevel.Warning, Message = "IPC pipe instance could not be created or accepted ({Code}, {ExceptionType}); retrying with back-off")]
    private static partial void LogAcceptRetry(ILogger logger, string code, string exceptionType);

    [LoggerMessage(EventId = 7002, Level = LogLevel.Critical, Message = "IPC pipe name is owned by another process ({Code}, {ExceptionType}); not serving until it is free")]
    private static partial void LogPipeSquatted(ILogger logger, string code, string exceptionType);

    /// <summary>Cancels the accept loop and waits for in-flight connections to finish (the host bounds the wait by its shutdown timeout).</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the accept loop before the snapshot below. A connection added
        // after the snapshot would not be awaited.
        await _stopping.CancelAsync().ConfigureAwait(false);
        if (_acceptLoop is not null)
        {
            try
            {
                await _acceptLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        Task[] connections;
        lock (_connectionsGate)
        {
            connections = _connections.ToArray();
        }

        try
        {
            // WhenAll over an empty array completes at once.
            await Task.WhenAll(connections).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Connection failures are handled per connection; shutdown does not inspect them.
        }

        // Settle buffered audit records before the host logger goes (ADR-210): a fire-and-forget flush in the access-denial path is not enough, because shutdown can land before it runs.
        await _access.Audit.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        // Disposed last, once neither the loop nor any connection uses its token.
        _stopping.Dispose();
    }
}
