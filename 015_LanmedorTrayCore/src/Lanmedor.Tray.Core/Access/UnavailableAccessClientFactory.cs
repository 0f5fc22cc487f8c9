using System.IO;

namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// The default transport: it reaches nothing. Hosts that cannot open the named pipe get
/// <c>ipc_unavailable</c> instead of a crash.
/// </summary>
public sealed class UnavailableAccessClientFactory : IAccessClientFactory
{
    public static readonly UnavailableAccessClientFactory Instance = new();

    private UnavailableAccessClientFactory()
    {
    }

    public IAccessClient Open() => throw new IOException("ipc_unavailable");
}
