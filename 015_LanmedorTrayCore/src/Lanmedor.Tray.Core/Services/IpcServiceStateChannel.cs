using System.Threading.Channels;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Presenters;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// The state channel over the service pipe: each connection is one <see cref="IpcClient"/>; a pipe
/// that is not there (the connect times out or fails) is a null connection. The health reason
/// comes from the service's health file.
/// </summary>
public sealed class IpcServiceStateChannel(
    Func<CancellationToken, Task<IpcClient>> connect,
    IRpFileSystem files,
    string healthPath) : IServiceStateChannel
{
    public async Task<IServiceStateConnection?> ConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            return new Connection(await connect(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public Task<string?> ReadHealthReasonAsync(CancellationToken cancellationToken) =>
        ServiceHealthReader.TryReadReasonAsync(files, healthPath, cancellationToken);

    private sealed class Connection(IpcClient client) : IServiceStateConnection
    {
        public bool IsClosed => client.IsClosed;

        public ChannelReader<IpcNotification> Notifications => client.Notifications;

        public Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken) => client.GetStateAsync(cancellationToken);

        public Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken) => client.GetSettingsAsync(cancellationToken);

        public Task SubscribeAsync(CancellationToken cancellationToken) => client.SubscribeAsync(cancellationToken);

        public Task<GetCallerCapabilitiesResult> GetCallerCapabilitiesAsync(CancellationToken cancellationToken) =>
            client.GetCallerCapabilitiesAsync(cancellationToken);

        public ValueTask DisposeAsync() => client.DisposeAsync();
    }
}
