namespace Lanmedor.Tray.Core.Shell;

/// <summary>Resource keys local to the shell.</summary>
/// <remarks>
/// Composed here rather than scattered as string literals.
/// </remarks>
public static class ShellKeys
{
    /// <summary>The category-rail label for a page.</summary>
    public static string Nav(PageId id) => $"Nav_{id}";
}
