using Lanmedor.Api;

using Microsoft.Extensions.Logging;

namespace Lanmedor.Engine.Monitoring.Sse;

/// <summary>
/// Supervises the set of SSE event-stream listeners the engine holds against the server.
///
/// <para>Each listener forwards every changed lane to the sync callback, and at most a fixed number
/// of companies are admitted to hold listeners.</para>
/// </summary>
public sealed partial class SseSupervisor : IAsyncDisposable
{
    private readonly RpApiClient _client;
    private readonly int _maxCompanies;
    private readonly Func<string, string, CancellationToken, ValueTask> _onSync;
    private readonly ILogger<SseSupervisor> _logger;
    private readonly Lock _gate = new();
    /// <summary>
    /// Admission survives the retirement of all of a company's listeners. Only disposal clears it,
    /// so a retired company keeps its slot in the budget.
    /// </summary>
    private readonly HashSet<string> _admittedCompanies = new(StringComparer.Ordinal);
    private readonly Dictionary<(string CompanyId, string Lane), Listener> _listeners = [];
    private bool _disposed;

    public SseSupervisor(
        RpApiClient client,
        int maxCompanies,
        Func<string, string, CancellationToken, ValueTask> onSync,
        ILogger<SseSupervisor> logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Zero is accepted and admits no company at all.
        ArgumentOutOfRangeException.ThrowIfNegative(maxCompanies);
        ArgumentNullException.ThrowIfNull(onSync);
        ArgumentNullException.ThrowIfNull(logger);
        _client = client;
        _maxCompanies = maxCompanies;
        _onSync = onSync;
        _logger = logger;
    }

    public int MaxCompanies => _maxCompanies;

    /// <summary>The (company, lane) pairs currently holding a listener, for the monitoring surface.</summary>
    public IReadOnlyList<(string CompanyId, string Lane)> ActiveListeners
    {
        get
        {
            lock (_gate)
                return [.. _listeners.Keys];
        }
    }

    /// <summary>True while the named listener is connected to the stream.</summary>
    public bool IsConnected(string companyId, string lane)
    {
        lock (_gate)
            return _listeners.TryGetValue((companyId, lane), out var listener) && listener.Connected;
    }

    /// <summary>Starts, retires or leaves a listener to match the stream's availability.</summary>
    public void UpdateAvailability(string companyId, string lane, bool available, ApiCaller caller)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentException.ThrowIfNullOrEmpty(lane);
        ArgumentNullException.ThrowIfNull(caller);
        // Cancel runs token callbacks synchronously, so the retired listener is cancelled only
        // after the lock is released.
        Listener? retired = null;
        lock (_gate)
        {
            if (_disposed)
                return;
            var key = (companyId, lane);
            // A listener whose loop has already ended stays in the map, so it is not restarted
            // here until an unavailable update retires it.
            var running = _listeners.TryGetValue(key, out var existing);
            if (!available)
            {
                if (running)
                {
                    retired = existing;
                    _listeners.Remove(key);
                }
                return;
            }
            if (running)
                return;
            // The budget caps companies, not listeners: an admitted company entering another lane
            // still gets that lane's push.
            if (!_admittedCompanies.Contains(companyId) && _admittedCompanies.Count >= _maxCompanies)
                return;
            _admittedCompanies.Add(companyId);
            var cts = new CancellationTokenSource();
            // The listener exists before RunAsync starts, so the connection-state callback always
            // has an object to write to, even before Run is assigned.
            var listener = new Listener(cts);
            // The suppression covers the synchronous start of the listener.
            using (Lanmedor.Api.Transport.TransferProgress.Suppress())
                listener.Run = RunAsync(caller, lane, listener, cts.Token);
            _listeners[key] = listener;
        }
        retired?.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        List<Listener> stopping;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            // The listeners are snapshotted and the map is cleared under the lock, then cancelled
            // and awaited outside it. Once _disposed is set, UpdateAvailability returns at once.
            stopping = [.. _listeners.Values];
            _listeners.Clear();
            _admittedCompanies.Clear();
        }
        foreach (var listener in stopping)
            listener.Cancel();
        foreach (var listener in stopping)
        {
            try
            {
                // Run can be null only if RunAsync threw before returning its task.
                await (listener.Run ?? Task.CompletedTask).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// The listener loop. It ends quietly on cancellation and logs any other fault; either way the
    /// listener is marked disconnected.
    /// </summary>
    private async Task RunAsync(ApiCaller caller, string lane, Listener listener, CancellationToken cancellationToken)
    {
        try
        {
            // The sync callback receives the lane reported by the stream, not necessarily the
            // listener's own lane, together with the caller's company.
            await _client.RunEventStreamAsync(
                    caller,
                    lane,
                    (changedLane, ct) => _onSync(caller.CompanyId, changedLane, ct),
                    state => listener.Connected = state == SseConnectionState.Connected,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Retirement or disposal: not an error.
        }
        catch (Exception ex)
        {
            // Only the exception type and HResult are logged, never its message.
            LogListenerFaulted(caller.CompanyId, lane, ex.GetType().Name, ex.HResult);
        }
        finally
        {
            listener.Connected = false;
        }
    }

    [LoggerMessage(EventId = 6001, Level = LogLevel.Warning,
        Message = "SSE listener for company {CompanyId} lane {Lane} ended unexpectedly with {ExceptionType} (HResult {HResult})")]
    private partial void LogListenerFaulted(string companyId, string lane, string exceptionType, int hResult);

    private sealed class Listener(CancellationTokenSource cts)
    {
        public Task? Run { get; set; }

        /// <summary>
        /// Written from the stream's state callback outside _gate, and read under _gate by
        /// IsConnected. The lock does not cover the writer, hence volatile.
        /// </summary>
        public volatile bool Connected;

        public void Cancel() => cts.Cancel();
    }
}
