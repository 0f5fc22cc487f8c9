using System;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// Toggle state for the flyout behind a single tray left-click.
/// </summary>
/// <remarks>
/// A click that dismisses a popup arrives as deactivation followed by the click itself,
/// so without this the second click reopens what the first one closed.
/// </remarks>
public sealed class FlyoutToggle
{
    /// <summary>How recently the flyout must have hidden for a click to count as its dismissal.</summary>
    public static readonly TimeSpan ReopenGuard = TimeSpan.FromMilliseconds(400);

    private readonly TimeProvider _time;
    private long? _hiddenAt;

    public FlyoutToggle(TimeProvider time)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>The flyout lost focus or was otherwise closed.</summary>
    public void Hidden() => _hiddenAt = _time.GetTimestamp();

    /// <summary>
    /// Whether a tray left-click should open the flyout, rather than being the dismissal
    /// it belongs to.
    /// </summary>
    public bool ShouldOpenOnClick()
    {
        var hiddenAt = _hiddenAt;
        _hiddenAt = null;

        return hiddenAt is not { } then || _time.GetElapsedTime(then) >= ReopenGuard;
    }
}
