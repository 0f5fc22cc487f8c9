using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core;

namespace Lanmedor.Tray;

/// <summary>
/// The line a reported fault shows in the tray's toast: the service's own refusal code when it
/// refused, the unreachable line when the pipe broke, otherwise the generic one. Never the
/// exception's own message.
/// </summary>
internal static class TrayFault
{
    public static SummaryLine Describe(Exception fault)
    {
        ArgumentNullException.ThrowIfNull(fault);
        // A refusal is matched first. Pipe, timeout and disposed-stream failures all read as an
        // unreachable service; for example, a TimeoutException gives ServiceUnreachable.
        return fault switch
        {
            IpcRefusedException refused => ReasonText.Resolve(refused.Error.Code),
            IOException or TimeoutException or ObjectDisposedException => TrayText.Label("ServiceUnreachable"),
            _ => TrayText.Label("UnexpectedError"),
        };
    }
}
