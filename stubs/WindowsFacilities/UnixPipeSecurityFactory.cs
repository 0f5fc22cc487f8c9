// Stand-in for the pipe's DACL (Lanmedor.Service.Windows WindowsPipeSecurityFactory, which lets the
// machine's interactive users read and write the pipe) on a machine without DACLs: the pipe is a
// Unix socket, made connectable by every local user (mode 0666). What each caller may do is decided
// per call from its identity, as on Windows.
using System.IO.Pipes;
using System.Runtime.Versioning;
using Lanmedor.Ipc;

namespace WindowsFacilities;

/// <summary>The neutral server stream, with its socket open to every local user.</summary>
[UnsupportedOSPlatform("windows")]
public sealed class UnixPipeSecurityFactory : IPipeSecurityFactory
{
    private const UnixFileMode ReadWriteForAll = UnixFileMode.UserRead | UnixFileMode.UserWrite
        | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite;

    public NamedPipeServerStream CreateServerStream(string pipeName, int maxInstances, bool firstInstance)
    {
        var stream = NeutralPipeSecurityFactory.Instance.CreateServerStream(pipeName, maxInstances, firstInstance);
        // The socket's path as the runtime names it: a rooted name as it is, else under the temp folder.
        File.SetUnixFileMode(Path.IsPathRooted(pipeName) ? pipeName : Path.Join(Path.GetTempPath(), "CoreFxPipe_" + pipeName), ReadWriteForAll);

        return stream;
    }
}
