using System.Runtime.InteropServices;
using System.Windows.Threading;
using Lanmedor.Tray.Core.Access;

namespace Lanmedor.Tray;

/// <summary>
/// The Windows clipboard for the tray's copy buttons: one item, replaced on every use and cleared
/// two minutes later unless something else has replaced it meanwhile.
/// </summary>
internal sealed class TimedClipboard : IClipboard
{
    public static readonly TimeSpan ClearAfter = TimeSpan.FromMinutes(2);

    private readonly DispatcherTimer _clear = new() { Interval = ClearAfter };
    private string? _placed;

    public TimedClipboard()
    {
        // The timer ticks on the dispatcher thread that created it, the same thread the clipboard
        // calls need.
        _clear.Tick += (_, _) => Clear();
    }

    public bool SetText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            System.Windows.Clipboard.SetText(text);
        }
        catch (ExternalException)
        {
            // Another process holds the clipboard open.
            return false;
        }

        _placed = text;
        // Stopping before starting restarts the two minutes from the latest copy.
        _clear.Stop();
        _clear.Start();
        return true;
    }

    private void Clear()
    {
        _clear.Stop();
        try
        {
            // The clipboard is cleared only while it still holds exactly the text placed here.
            // Anything copied since is left alone.
            if (_placed is not null && System.Windows.Clipboard.ContainsText() && System.Windows.Clipboard.GetText() == _placed)
            {
                System.Windows.Clipboard.Clear();
            }
        }
        catch (ExternalException)
        {
            // Busy clipboard: the copy stays, as when the user copied something else.
        }

        // The text is forgotten whether or not the clipboard was cleared.
        _placed = null;
    }
}
