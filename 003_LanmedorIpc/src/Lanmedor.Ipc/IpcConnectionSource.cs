/*
 * Gives a session's callers one shared IpcClient. It connects through the supplied delegate on
 * first use, and again once the previous client reports closed. A one-slot semaphore runs GetAsync
 * and DisposeAsync one at a time, so concurrent callers never start two connections or see a
 * client while it is being replaced.
 */
namespace Lanmedor.Ipc;

/// <summary>
/// One connected <see cref="IpcClient"/> shared by a session's calls: connects on first use and
/// connects again once the previous connection has closed.
/// </summary>
public sealed class IpcConnectionSource : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<IpcClient>> _connect;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IpcClient? _client;

    public IpcConnectionSource(Func<CancellationToken, Task<IpcClient>> connect)
    {
        ArgumentNullException.ThrowIfNull(connect);
        _connect = connect;
    }

    public async Task<IpcClient> GetAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_client is { IsClosed: false } open)
            {
                return open;
            }

            if (_client is not null)
            {
                await _client.DisposeAsync().ConfigureAwait(false);
                _client = null;
            }

            // If connect throws, _client stays null and the next call tries again; the finally
            // still frees the gate.
            _client = await _connect(cancellationToken).ConfigureAwait(false);
            return _client;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // No token here, so disposal waits for any connect already in progress to finish.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_client is not null)
            {
                await _client.DisposeAsync().ConfigureAwait(false);
                _client = null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
