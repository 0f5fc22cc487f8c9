namespace Lanmedor.Core;

/// <summary>The do-nothing hook the processor's one constructor defaults to:
/// a caller that never arms a point gets the old behaviour and nothing
/// else. Safe to share — it holds no state and its <see cref="Hit"/>
/// returns immediately.</summary>
public sealed class NoCrashPoints : ICrashPoints
{
    /// <summary>The shared instance; the constructor's default parameter
    /// and every bench that never arms a point use this one.</summary>
    public static readonly NoCrashPoints Instance = new();

    /// <summary>
    /// Private, so Instance is the only object of this type; it holds no state, so one shared copy
    /// serves every caller.
    /// </summary>
    private NoCrashPoints()
    {
    }

    /// <inheritdoc />
    public void Hit(string name)
    {
    }
}
