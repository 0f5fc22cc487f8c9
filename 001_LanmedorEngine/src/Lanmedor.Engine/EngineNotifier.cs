using Microsoft.Extensions.Logging;
using Lanmedor.Core;
using Lanmedor.Ipc;

namespace Lanmedor.Engine;

/// <summary>
/// The service's in-process notification sink — built before IPC so workers
/// and domain actions can alert. Until the live IPC source is attached, alerts
/// are only logged. Once it is (<c>ResidentAgentRuntime.RegisterNotificationSource</c>),
/// every alert is also raised as an <see cref="IpcNotification"/> on the
/// single server's event, with a replay set the subscribe greeting serves so
/// a just-attached tray catches up on current conditions (concept.md §9.3).
/// </summary>
public sealed partial class EngineNotifier : INotifier, IRpNotificationSource
{
    /// <summary>
    /// The replay set's capacity: enough distinct current notifications for
    /// the greeting to catch up a tray without an unbounded buffer. Bounded
    /// too because a notification code may embed runtime context (§14.3.2 —
    /// the folder path after the service's own name), and process memory is
    /// not the telemetry surface.
    /// </summary>
    public const int ReplayCapacity = 64;

    private readonly TimeProvider _time;
    private readonly ILogger<EngineNotifier> _logger;
    private readonly IReadOnlyList<IAlertSink> _sinks;
    // A lock, never an async wait: an alert fires from any worker and the
    // replay set is three list operations — no caller holds this gate
    // across an await.
    private readonly Lock _gate = new();
    private readonly List<IpcNotification> _replay = [];

    public EngineNotifier(
        TimeProvider time,
        ILogger<EngineNotifier> logger,
        IEnumerable<IAlertSink> sinks)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(sinks);
        _time = time;
        _logger = logger;
        // The stable runtime-owned sinks, fixed at wiring: snapshot once so a
        // later-registered sink is never invoked. The contract is
        // registration-before-the-first-alert, not "live while registered".
        _sinks = [.. sinks];
    }

    /// <summary>
    /// Raised once per delivered notification (the IPC push event). Null until
    /// the IPC source is attached; alerts delivered before that are covered by
    /// the subscribe greeting's replay snapshot instead.
    /// </summary>
    public event EventHandler<IpcNotification>? NotificationRaised;

    /// <summary>
    /// The code of the most recently delivered alert (concept.md §8.3 health
    /// reason_code) — the worker-driven half of the tray's update condition:
    /// <c>update_verification_failed_13708</c> and the §11.8.2 hand-off
    /// notice ride here, the rest of the hand-off picture on §8.2's
    /// <c>updatePending</c>. Cleared through <see cref="ClearAsync"/> when the
    /// underlying alert resolves, falling back to the newest remaining replay
    /// entry's code.
    /// </summary>
    public string? LastAlertCode { get; private set; }

    public Task NotifyAsync(RpAlert alert, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(alert);
        LogAlert(alert.Code, alert.CompanyId ?? "-", alert.Severity);
        LastAlertCode = alert.Code;
        IpcNotification notification = new(IpcNotificationKind.Alert, alert.Code, alert.CompanyId, alert.Severity, _time.GetUtcNow());
        using (_gate.EnterScope())
        {
            // One replaying entry per code/company identity, moved to the
            // end: the newest-kept trim below never drops a just-repeated
            // notification.
            _replay.RemoveAll(n => n.Code == notification.Code && n.CompanyId == notification.CompanyId);
            _replay.Add(notification);
            if (_replay.Count > ReplayCapacity)
            {
                _replay.RemoveAt(0);
            }
        }

        foreach (IAlertSink sink in _sinks)
        {
            sink.Deliver(alert);
        }
        NotificationRaised?.Invoke(this, notification);
        return Task.CompletedTask;
    }

    public Task ClearAsync(string code, string? companyId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        using (_gate.EnterScope())
        {
            _replay.RemoveAll(n => n.Code == code && n.CompanyId == companyId);
            if (string.Equals(LastAlertCode, code, StringComparison.Ordinal))
            {
                LastAlertCode = _replay.Count > 0 ? _replay[^1].Code : null;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Raises the push event for a worker-driven health change without any
    /// alert bookkeeping — the resolver reads workers' own evidence, so a
    /// recovery edge reaches the tray (§9.3).
    /// </summary>
    public void RaiseHealthChanged() => NotificationRaised?.Invoke(
        this,
        new IpcNotification(
            IpcNotificationKind.Health,
            "health_changed",
            CompanyId: null,
            AlertSeverity.Info,
            _time.GetUtcNow()));

    /// <summary>
    /// The current notifications: one entry per code/company identity, newest
    /// last, at most <see cref="ReplayCapacity"/>. A repeat within a pair moves
    /// that pair's entry to the end — the set is bounded by DISTINCT pairs, not
    /// by deliveries; a code embedding instance context (§14.3.2) can produce
    /// many pairs over a process life, which is exactly why the set is trimmed
    /// to the newest entries.
    /// </summary>
    public IReadOnlyList<IpcNotification> GetReplaySnapshot()
    {
        using (_gate.EnterScope())
        {
            return [.. _replay];
        }
    }

    /// <summary>One line per delivered alert — the same grep/correlate surface as every other log line.</summary>
    [LoggerMessage(EventId = 13001, Level = LogLevel.Warning, Message = "Alert {Code} for company {CompanyId} ({Severity})")]
    private partial void LogAlert(string code, string companyId, AlertSeverity severity);
}
