namespace Lanmedor.Tray.Core.Access;

/// Setting the clipboard — which holds connection strings, the worst thing a help-desk line can be
/// handed. One item, replaced on every use and cleared two minutes later (BUILD_SPEC_V2 §3.2).
/// Windows keeps a clipboard history: anyone holding Windows+V saw both values minutes before this,
/// and the OS copies clipboard content to every device of the signed-in user. No claim here that
/// the value "leaves the machine" — that is the OS's behaviour, not the tray's.
public interface IClipboard
{
    /// <c>false</c> when the clipboard could not be set — the Support dialog greys the copy button
    /// with a reason rather than reporting a copy that did not happen.
    bool SetText(string text);
}
