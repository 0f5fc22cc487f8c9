namespace Lanmedor.Engine;

/// <summary>
/// Wire codes the engine emits for its <see cref="Lanmedor.Ipc.RpCodes.Error"/> frames — a
/// superset of <see cref="Lanmedor.Ipc.RpCodes"/>.
/// </summary>
public static class EngineCodes
{
    /// <summary>
    /// These strings are sent as-is in error frames, so peers match on the value, not the constant
    /// name, which can differ (ServerUrlMissing sends "server_url_invalid"). Changing a value
    /// breaks any consumer that checks for the old one; values must also stay distinct from each
    /// other and from RpCodes.
    /// </summary>
    public const string QueueSchemaNewer = "queue_schema_newer";

    /// <summary>The worker exited unexpectedly and was restarted.</summary>
    public const string WorkerRestarted = "worker_restarted";

    /// <summary>A named worker step is failing.</summary>
    public const string WorkerStepFailing = "worker_step_failing";

    /// <summary>The watchdog has spent its restart budget; operator attention needed.</summary>
    public const string WatchdogExhausted = "watchdog_exhausted";

    /// <summary>An update was refused at validate.</summary>
    public const string UpdateRefused = "update_refused";

    /// <summary>The host has no pinned publisher key.</summary>
    public const string UpdatePublisherMissing = "update_pinned_publisher_missing";

    /// <summary>The server could not resolve the project's company.</summary>
    public const string CompanyUnknown = "company_unknown";

    /// <summary>The server advertised no or an invalid update server URL.</summary>
    public const string ServerUrlMissing = "server_url_invalid";

    /// <summary>An update apply was requested but nothing is staged.</summary>
    public const string NothingStaged = "update_nothing_staged";

    /// <summary>Postpone was used too often.</summary>
    public const string PostponeLimit = "update_postpone_limit";

    /// <summary>The settings file is present but unreadable.</summary>
    public const string SettingsInvalid = "settings_invalid";
}
