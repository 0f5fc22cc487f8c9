namespace Lanmedor.Tray.Core.Presenters;

using Lanmedor.Tray.Core.Settings;

/// <summary>
/// What one Open Portal attempt reached. The shell renders each through the copy its resource set
/// owns.
/// </summary>
public enum PortalOpenOutcome
{
    /// <summary>The launcher was handed the portal URL.</summary>
    Opened,

    /// <summary>
    /// The settings carry no valid portal URL. The action is unavailable, not broken: report it,
    /// never launch.
    /// </summary>
    NoPortalUrl,

    /// <summary>The local handler did not accept the document.</summary>
    Failed,
}

/// <summary>
/// The one launch path for the portal link. The URL is read from the supplied settings snapshot
/// and validated by <see cref="PortalLinkBuilder"/> before it reaches the launcher.
/// </summary>
public static class PortalLauncher
{
    /// <summary>The resource key for the notice shown when no portal URL is set.</summary>
    public const string UnsetKey = "PortalUrlUnset";

    /// <summary>
    /// Whether the portal link is available. A pure function of the client's published settings.
    /// </summary>
    public static bool IsAvailable(Lanmedor.Contracts.Settings.RpSettingsV1? settings) =>
        settings is not null && PortalLinkBuilder.Build(settings.Server) is not null;

    /// <summary>
    /// Validates the conveyed settings' portal URL and hands it to the launcher, or reports that
    /// there is nothing to launch.
    /// </summary>
    public static async Task<PortalOpenOutcome> OpenAsync(
        ISettingsChangeClient settings, IUrlLauncher launcher, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(launcher);
        Lanmedor.Ipc.GetSettingsResult snapshot = await settings.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        Uri? target = PortalLinkBuilder.Build(snapshot.Settings.Server);
        if (target is null)
        {
            return PortalOpenOutcome.NoPortalUrl;
        }

        launcher.Open(target);
        return PortalOpenOutcome.Opened;
    }
}
