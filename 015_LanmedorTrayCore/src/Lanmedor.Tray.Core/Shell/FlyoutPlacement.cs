using System;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>A point in physical screen pixels.</summary>
/// <remarks>Physical rather than device-independent so placement and clamping share one unit.</remarks>
public readonly record struct PixelPoint(int X, int Y);

/// <summary>A rectangle in physical screen pixels.</summary>
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;

    public int Bottom => Top + Height;
}

/// <summary>Computes where the flyout goes and keeps it on the monitor.</summary>
/// <remarks>
/// The flyout is anchored against the taskbar, which may dock on any edge. This is
/// pure geometry so none of the timing, DPI lookup, or window work it stands in
/// front of has to be present to test it.
/// </remarks>
public static class FlyoutPlacement
{
    /// <summary>Computes the top-left position for a flyout of the given size.</summary>
    /// <param name="click">Where the tray icon was activated.</param>
    /// <param name="monitor">The monitor under the icon.</param>
    /// <param name="workArea">That monitor's work area — which excludes the taskbar, wherever it docks.</param>
    /// <param name="width">Flyout width in the same pixel units.</param>
    /// <param name="height">Flyout height in the same pixel units.</param>
    /// <param name="margin">Gap kept from the taskbar and from the screen edges, in the same pixel units.</param>
    public static PixelPoint Compute(
        PixelPoint click, PixelRect monitor, PixelRect workArea, int width, int height, int margin)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegative(margin);

        int x;
        int y;

        // The work area is inset on whichever edge holds the taskbar, so the gap between
        // edges names that edge. When no edge is inset, the bottom is assumed.
        if (workArea.Top > monitor.Top)
        {
            x = click.X - (width / 2);
            y = workArea.Top + margin;
        }
        else if (workArea.Left > monitor.Left)
        {
            x = workArea.Left + margin;
            y = click.Y - (height / 2);
        }
        else if (workArea.Right < monitor.Right)
        {
            x = workArea.Right - margin - width;
            y = click.Y - (height / 2);
        }
        else
        {
            x = click.X - (width / 2);
            y = workArea.Bottom - margin - height;
        }

        return new PixelPoint(
            Clamp(x, workArea.Left + margin, workArea.Right - margin - width),
            Clamp(y, workArea.Top + margin, workArea.Bottom - margin - height));
    }

    /// <summary>
    /// Computes the top-left position for a flyout when there is no taskbar at all to
    /// anchor it against.
    /// </summary>
    /// <param name="click">Where the tray icon was activated.</param>
    /// <param name="workArea">The area the flyout has to stay within.</param>
    /// <param name="width">Flyout width in the same pixel units.</param>
    /// <param name="height">Flyout height in the same pixel units.</param>
    /// <param name="margin">Gap kept from the screen edges, in the same pixel units.</param>
    /// <remarks>
    /// Hanging the flyout from the click itself keeps the behavior instead of dropping it.
    /// </remarks>
    public static PixelPoint ComputeWithoutTaskbar(
        PixelPoint click, PixelRect workArea, int width, int height, int margin)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegative(margin);

        // Open back from the screen edge, so a click in the right or bottom half still
        // leaves the flyout wholly on the screen before the clamp below runs.
        int x = click.X < workArea.Left + (workArea.Width / 2) ? click.X : click.X - width;
        int y = click.Y < workArea.Top + (workArea.Height / 2) ? click.Y : click.Y - height;

        return new PixelPoint(
            Clamp(x, workArea.Left + margin, workArea.Right - margin - width),
            Clamp(y, workArea.Top + margin, workArea.Bottom - margin - height));
    }

    /// <returns>The value clamped to the range; an inverted range yields its floor.</returns>
    private static int Clamp(int value, int min, int max)
        => max < min ? min : Math.Clamp(value, min, max);
}
