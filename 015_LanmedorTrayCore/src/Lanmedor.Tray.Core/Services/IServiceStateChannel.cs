using System.Threading.Channels;
using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// One read-only session with the service: open, optionally read live settings, subscribe, then
/// consume notifications (v6 §5). V1 is bidirectional but this handle never writes a request -
/// actions come later, in their own rounds.
/// </summary>
public interface IServiceStateConnection : IAsyncDisposable
{
    /// True once the connection has failed or been disposed - the manager's poll timer stops then.
    bool IsClosed { get; }

    /// <summary>
    /// Fed by SubscribeAsync in arrival order, so readers see notifications only after subscribing,
    /// and ordering holds when read from here.
    /// </summary>
    ChannelReader<IpcNotification> Notifications { get; }

    /// <summary>
    /// The state snapshot; it leaves out live settings and validity, which come from
    /// GetSettingsAsync.
    /// </summary>
    Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken);

    /// The live effective settings and validity the StateSnapshot deliberately does not carry
    /// (BUILD_SPEC_V2 §2.2) — the About stamp and Diagnostics identity read IsDebugBuild/InstallationId
    /// from this, and policy-driven views read EffectiveUi through it.
    Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken);

    /// Starts pushed notifications (F71 in v6 §5) and pumps them into
    /// <see cref="Notifications"/> in arrival order until the session ends.
    Task SubscribeAsync(CancellationToken cancellationToken);

    /// What this session's caller may do, on every page open (BUILD_SPEC.md §11.7). The only consumer is
    /// the settings-write UI: request issues reset_circuit_breaker anyway, so no existing verb gates.
    Task<GetCallerCapabilitiesResult> GetCallerCapabilitiesAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The IPC seam under the service manager (v6 §5). Returns null when the pipe is simply not
/// there - no service running - which is an expected state here, not a fault.
/// </summary>
public interface IServiceStateChannel
{
    /// <summary>
    /// Null means no service is listening, which callers treat as a state rather than an error; a
    /// non-null connection is IAsyncDisposable, so whoever opens it disposes it.
    /// </summary>
    Task<IServiceStateConnection?> ConnectAsync(CancellationToken cancellationToken);

    /// Read-only recovery for an incompatible open: the still-pipe-level
    /// <c>get_state</c> path that surfaces <c>health_last_error</c> when protocol negotiation is what
    /// failed (F30's actionable incompatibility message always reached around steady-state).
    Task<string?> ReadHealthReasonAsync(CancellationToken cancellationToken);
}
