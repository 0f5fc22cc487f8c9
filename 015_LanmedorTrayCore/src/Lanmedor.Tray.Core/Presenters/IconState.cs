namespace Lanmedor.Tray.Core.Presenters;

/// <summary>Renderer-neutral icon state so the tray icon stays glanceable without another UI framework.</summary>
public sealed record IconState(IconLevel Level, bool TestModeMarker);
