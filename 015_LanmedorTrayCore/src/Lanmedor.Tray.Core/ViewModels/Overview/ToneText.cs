using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.ViewModels.Overview;

/// <summary>A line of resolved text and the tone it is shown in.</summary>
/// <param name="Text">The words, already in the display language.</param>
/// <param name="Tone">The tone of the words.</param>
public sealed record ToneText(string Text, StatusTone Tone);
