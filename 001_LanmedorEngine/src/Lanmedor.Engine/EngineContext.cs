using Microsoft.Extensions.Logging;
using Lanmedor.Api.Limits;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Engine.Monitoring.Lanes;
using Lanmedor.FileContract;
using Lanmedor.Ipc;
using Lanmedor.Queue;
using Lanmedor.Settings;
using Lanmedor.Update.Abstractions;

namespace Lanmedor.Engine;

/// <summary>
/// The assembled engine state of one agent instance: everything the IPC
/// handlers, settings commit, and workers share, read-only after the
/// runtime is wired (construction-time wiring, not a property bag). The
/// durable substrate — queue, lanes, settings — hangs here, together with
/// the lazily created API rate gate.
/// </summary>
internal sealed class EngineContext
{
    /// <summary>API limits and the §4.4 estimate substitutes (concept.md §1.6).</summary>
    public required ResidentAgentOptions Options { get; init; }

    /// <summary>The resolved per-user queue stores.</summary>
    public required DataRootLayout Data { get; init; }

    /// <summary>Wall clock for honest stamping; tests inject controlled time.</summary>
    public required TimeProvider Time { get; init; }

    /// <summary>Atomic write + durability probe for the two store roots.</summary>
    public required IRpFileSystem FileSystem { get; init; }

    /// <summary>Refresh-key custody; the origin-bound store in real assembly.</summary>
    public required ISecretStore Secrets { get; init; }

    /// <summary>Sink for server notification rules until tray IPC exists.</summary>
    public required EngineNotifier Notifier { get; init; }

    /// <summary>Tests-only crash hooks; the default seam no-ops.</summary>
    public required ICrashPoints Crash { get; init; }

    /// <summary>Free volume space for the §12.4 volume assertion.</summary>
    public required IVolumeInfo Volumes { get; init; }

    /// <summary>Stable installation id: the service's identity for wrapped Publish (§14.2).</summary>
    public required string InstallationId { get; init; }

    /// <summary>Local-drive inventory for the §8.3 configured/not-present/partial "<c>physical</c>" axis, when a probe is supplied; left unset, that axis reports null on every root rather than carrying an empty <c>[]</c> that means something different.</summary>
    public IRootDriveProbe? RootDrives { get; init; }

    /// <summary>The root ACL reader for the §8.7 folder-readability axis; left unset, that axis reports null rather than a false negative.</summary>
    public IFolderAclReader? FolderAcl { get; init; }

    /// <summary>The outbound "real owner before handing over" check (concept.md §14.1); left unset, the sweep stamps the "this installation" principal claims have always carried — the one the Engine worker runs as.</summary>
    public IOutboundOwnerCheck? OutboundOwnerCheck { get; init; }

    /// <summary>
    /// The publisher trust root for automatic-update verification (§11.6, §14.4) —
    /// yet another check the installer agent host never performs; without it the work
    /// is a startup failure, not a silent skip that would leave the pipeline looking idle.
    /// </summary>
    public required IUpdateSignatureVerifier UpdateVerifier { get; init; }

    /// <summary>The installer launcher seam (§14.6): the default runs <c>msiexec</c> over the staged MSI; tests substitute a recording fake.</summary>
    public required IInstallerLauncher InstallerLauncher { get; init; }

    /// <summary>The staged-MSI version reader (§14.6), for the route-filtered §9.9 notice.</summary>
    public required IInstallerVersionReader InstallerVersionReader { get; init; }

    /// <summary>Best-effort tray relaunch after the §14.6 installation's return — the engine has no product-version SoT of its own.</summary>
    public required UpdateTrayRelaunch TrayRelaunch { get; init; }

    /// <summary>The §9.8 registry's current snapshot, invoked once per delivery — the always-included resident agent, then the tray outcome over the currently-registered subscriptions.</summary>
    public required Func<IReadOnlyList<SubscribedTray>> SubscribedTrays { get; init; }

    /// <summary>Logger factory for the data-plane runtimes (API, transfer, publishers, gauges); null factory never constructed — *Runtime always takes a real one.</summary>
    public required ILoggerFactory LoggerFactory { get; init; }

    public required RpQueueDatabase Queue { get; init; }

    public required CompanyLaneStore Lanes { get; init; }

    public required SettingsChangeService Settings { get; init; }

    public required ChangeLog ChangeLog { get; init; }

    public required TimeZoneInfo Zone { get; init; }

    public required Func<ServiceState> ServiceState { get; init; }

    public required Func<string?> HealthReasonCode { get; init; }

    public required SemaphoreSlim HealthWriteGate { get; init; }

    /// <summary>The last successful server call, kept for the engine's life so a worker-set rebuild does not forget it.</summary>
    public DateTimeOffset? LastSuccessfulConnectionAtUtc { get; set; }

    /// <summary>The last accepted submission, kept as <see cref="LastSuccessfulConnectionAtUtc"/> is.</summary>
    public DateTimeOffset? LastSuccessfulTransferAtUtc { get; set; }

    /// <summary>
    /// Triggers engine stop with the given number: the §12.9 database refusal
    /// (73944), the §14.3 lock refusals (75301/75302), and the §14.3.1 lease
    /// refusals. Raised from the worker task, where the startup that refused is
    /// visible on the host.
    /// </summary>
    public required Action<int> RequestExit { get; init; }

    /// <summary>
    /// The §9.14.2 outbound-message rate limiter: created once, on first use,
    /// with the clock every limit in this context uses — <see cref="Time"/>'s,
    /// so tests controlling time control this too.
    /// </summary>
    private ApiRateState? _apiRate;

    public ApiRateState ApiRate => LazyInitializer.EnsureInitialized(ref _apiRate, () =>
        ApiRateState.CreateDefault(Time));
}
