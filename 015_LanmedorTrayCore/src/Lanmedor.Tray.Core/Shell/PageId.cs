namespace Lanmedor.Tray.Core.Shell;

/// <summary>The shell's pages (BUILD_SPEC_V2 §6.8 nav, §22 #55). Overview first — the start page is
/// just the shell's first display (BUILD_SPEC.md §6.9).
/// </summary>
public enum PageId
{
    Overview,
    Companies,
    Routing,
    Updates,
    ChangeLog,
    Settings,
    Access,
    About,
}
