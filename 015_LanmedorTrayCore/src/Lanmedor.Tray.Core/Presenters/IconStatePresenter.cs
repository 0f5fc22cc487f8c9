/*
 * Reduces one state snapshot to an icon level plus a sandbox flag. Disk warning or critical and
 * any paused company each raise the level through Worse, so the highest-ranked condition wins.
 */
namespace Lanmedor.Tray.Core.Presenters;

using DiskLevel = Lanmedor.Core.Disk.DiskLevel;
using Lanmedor.Contracts;
using Lanmedor.Ipc;

/// <summary>Reduces one snapshot to an icon level. Pure: the same snapshot always gives the same level.</summary>
public static class IconStatePresenter
{
    public static IconState Compute(GetStateResult state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var level = IconLevel.Ok;
        if (state.DiskLevel == DiskLevel.Warning)
        {
            level = Worse(level, IconLevel.Warning);
        }

        if (state.DiskLevel == DiskLevel.Critical)
        {
            level = Worse(level, IconLevel.Error);
        }

        foreach (var company in state.Companies)
        {
            if (company.OutboundPaused || company.InboundPaused)
            {
                level = Worse(level, IconLevel.Paused);
            }
        }

        // False when there are no companies; one sandbox company is enough.
        var testMode = state.Companies.Any(static c => c.Mode == CompanyMode.Sandbox);
        return new IconState(level, testMode);
    }

    /// <summary>
    /// Keeps whichever level has the higher enum value, so the order of the checks above never
    /// changes the result.
    /// </summary>
    private static IconLevel Worse(IconLevel a, IconLevel b) => a <= b ? b : a;
}
