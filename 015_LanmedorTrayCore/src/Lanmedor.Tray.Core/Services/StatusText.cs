namespace Lanmedor.Tray.Core.Services;

/// <summary>A status line as a resource key and the tone it is shown in.</summary>
/// <param name="Key">The resource key of the line's words.</param>
/// <param name="Tone">The tone the line is shown in.</param>
public sealed record StatusText(string Key, StatusTone Tone);
