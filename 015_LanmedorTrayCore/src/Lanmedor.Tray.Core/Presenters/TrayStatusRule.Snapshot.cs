namespace Lanmedor.Tray.Core.Presenters;

using Lanmedor.Ipc;

public static partial class TrayStatusRule
{
    /// <summary>
    /// Whether the snapshot carries the service's health figures (queue, disk), which its monitors
    /// publish once they have run: the service is set up and working, it has only not reached the
    /// server yet.
    /// </summary>
    public static bool HasHealthSnapshot(GetStateResult state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.QueueSize is not null || state.DiskFreePercent is not null;
    }
}
