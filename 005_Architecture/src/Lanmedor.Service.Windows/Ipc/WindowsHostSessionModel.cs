using System.Runtime.InteropServices;
using Lanmedor.Ipc;
using Lanmedor.Service.Windows.Native;

namespace Lanmedor.Service.Windows.Ipc;

/// <summary>
/// The host SKU trait read from the running system's product suite mask: only a Terminal
/// Services host that is not a single-user client SKU admits more than one interactive session.
/// A mask that cannot be read counts as single-session.
/// </summary>
public sealed class WindowsHostSessionModel : IHostSessionModel
{
    /// <summary>
    /// The value is read at most once, on first use, and kept for the object's lifetime.
    /// </summary>
    private readonly Lazy<bool> _multiSession = new(ReadMultiSession);

    /// <inheritdoc />
    public bool IsMultiSession => _multiSession.Value;

    private static bool ReadMultiSession()
    {
        // Size must be set so the call fills the extended structure, including the suite mask.
        var info = new NtDll.OsVersionInfoEx
        {
            Size = (uint)Marshal.SizeOf<NtDll.OsVersionInfoEx>(),
            CsdVersion = string.Empty,
        };

        // A nonzero status counts as single-session, so a failed read never admits several
        // sessions.
        return NtDll.RtlGetVersion(ref info) == 0 && MultiSessionSuite.IsMultiSession(info.SuiteMask);
    }
}
