namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// The default, so headless and design-time hosts never touch the system clipboard. The last write is
/// recorded.
/// </summary>
public sealed class NoClipboard : IClipboard
{
    public string? Last { get; private set; }

    public bool SetText(string text)
    {
        Last = text;
        return true;
    }
}
