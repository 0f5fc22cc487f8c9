using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// Production adapter from the tray's transport seam to the real <see cref="IpcClient"/>. The
/// connection is held by <see cref="IpcConnectionSource"/>.
/// </summary>
public sealed class IpcAccessClientFactory : IAccessClientFactory
{
    private readonly System.Func<CancellationToken, Task<IpcClient>> _connect;

    public IpcAccessClientFactory(System.Func<CancellationToken, Task<IpcClient>> connect)
    {
        _connect = connect ?? throw new System.ArgumentNullException(nameof(connect));
    }

    public IAccessClient Open() => new IpcAccessClient(new IpcConnectionSource(_connect));
}
