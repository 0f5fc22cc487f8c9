/*
 * These tests check the tray's presentation rules and the state source's fallbacks. Compact lane
 * strings are expanded into GetStateResult snapshots, which are fed to the status, tooltip, icon
 * and notification presenters. The tests check which status wins when several conditions hold at
 * once, how the tooltip is cut to a limit, which level the icon takes, and which notifications
 * become toasts. Two async tests drive ServiceStateSource through a channel that cannot connect
 * and through one that refuses every read. Each uses a fault reporter that rethrows, so a reported
 * fault is not lost.
 */
using System.Globalization;
using System.Threading.Channels;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tests.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using DiskLevel = Lanmedor.Core.Disk.DiskLevel;

namespace Lanmedor.Tests.Tray;

/// <summary>The presenters' rules: status, tooltip, icon, toasts; and the state source's way back when the service is gone or newer.</summary>
public sealed class TrayRuleTests
{
    /// <summary>
    /// Tooltip and toast text are resolved with this fixed culture, so the expected English strings
    /// match on any machine.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
    private static readonly DateTimeOffset At = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// An empty lane string gives no lanes because empty entries are dropped. contact false leaves
    /// LastSuccessfulConnectionAtUtc null. failed null and failed [] are different cases: the rows
    /// give SelfCheckPending for null and Ok for []. Example: State("C1!", DiskLevel.Critical)
    /// gives one paused live lane on a critical disk.
    /// </summary>
    private static GetStateResult State(string lanes = "", DiskLevel disk = DiskLevel.Ok, string? degraded = null, bool contact = true, string[]? failed = null, long? queue = null)
        => new(At, [.. lanes.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Lane)], disk, false, degraded,
            QueueSize: queue, LastSuccessfulConnectionAtUtc: contact ? At : null, FailedSelfChecks: failed);

    /// <summary><c>C1</c> runs live, <c>C1!</c> has sending paused, <c>C1?</c> runs in test mode.</summary>
    private static CompanyLaneSnapshot Lane(string spec)
        => new(spec.TrimEnd('!', '?'), spec.EndsWith('?') ? CompanyMode.Sandbox : CompanyMode.Live, spec.EndsWith('!'), false, spec.EndsWith('!') ? "send_exhausted" : null);

    /// <summary>
    /// The rows show the precedence. A paused lane with a critical disk and a failed check gives
    /// Paused with the lane's "send_exhausted" reason. The same lane unpaused gives SelfCheckFailed
    /// with "clock". With no failed checks it gives DiskCritical. With no contact, queue 0 gives
    /// AwaitingFirstConnection but a null queue gives NotConfigured. A missing root gives
    /// NotConfigured even while the service is running.
    /// </summary>
    public static TheoryData<ServiceStatusKind, GetStateResult?, bool, TrayStatusKind, string?> Statuses => new()
    {
        { ServiceStatusKind.Unreachable, State("C1"), true, TrayStatusKind.Unreachable, null },
        { ServiceStatusKind.Running, null, true, TrayStatusKind.Connecting, null },
        { ServiceStatusKind.Running, State("C1!", degraded: "settings_invalid"), true, TrayStatusKind.Degraded, "settings_invalid" },
        { ServiceStatusKind.Running, State("C1"), false, TrayStatusKind.NotConfigured, null },
        { ServiceStatusKind.Running, State("C1!", DiskLevel.Critical, failed: ["clock"]), true, TrayStatusKind.Paused, "send_exhausted" },
        { ServiceStatusKind.Running, State("C1", DiskLevel.Critical, failed: ["clock"]), true, TrayStatusKind.SelfCheckFailed, "clock" },
        { ServiceStatusKind.Running, State("C1", DiskLevel.Critical), true, TrayStatusKind.DiskCritical, null },
        { ServiceStatusKind.Running, State("C1", contact: false, queue: 0), true, TrayStatusKind.AwaitingFirstConnection, null },
        { ServiceStatusKind.Running, State("C1", contact: false), true, TrayStatusKind.NotConfigured, null },
        { ServiceStatusKind.Running, State("C1", failed: null), true, TrayStatusKind.SelfCheckPending, null },
        { ServiceStatusKind.Running, State("C1", DiskLevel.Warning, failed: []), true, TrayStatusKind.DiskWarning, null },
        { ServiceStatusKind.Running, State("C1", failed: []), true, TrayStatusKind.Ok, null },
    };

    [Theory]
    [MemberData(nameof(Statuses))]
    public void The_status_rule_takes_the_first_matching_status(ServiceStatusKind service, GetStateResult? state, bool rooted, TrayStatusKind kind, string? reason)
    {
        // Only Root changes between rows; the rest of the settings stay valid.
        var settings = SettingsFixture.Valid() with { Root = rooted ? SettingsFixture.Root : null };

        Assert.Equal(new TrayStatus(kind, reason), TrayStatusRule.Evaluate(service, state, settings));
    }

    /// <summary>
    /// State("C1,C2!") has two lanes with one paused, hence "1 of 2 companies running, 1 paused".
    /// With max 20 the Ok text is cut to "Resident Agent (test". With 127 every expected string
    /// fits whole.
    /// </summary>
    [Theory]
    [InlineData(TrayStatusKind.Ok, true, 20, "Resident Agent (test mode): 1 of 2 companies running, 1 paused")]
    [InlineData(TrayStatusKind.NotConfigured, false, 127, "Resident Agent: Not set up")]
    [InlineData(TrayStatusKind.Degraded, false, 127, "Resident Agent: The service runs with a problem")]
    [InlineData(TrayStatusKind.Unreachable, false, 127, "The Resident Agent service cannot be reached. Check that the service is running.")]
    public void The_tooltip_counts_only_known_running_statuses_and_is_cut_to_the_limit(TrayStatusKind kind, bool testMode, int max, string expected)
    {
        var counts = TooltipPresenter.Summarize(State("C1,C2!"));

        // Math.Min lets a limit longer than the text keep the whole expected string.
        Assert.Equal(expected[..Math.Min(max, expected.Length)], TrayStatusRule.Tooltip(new TrayStatus(kind), counts, testMode, English, max));
    }

    /// <summary>
    /// A sandbox lane sets the marker. A paused lane outranks a warning disk, and a critical disk
    /// outranks a paused lane, giving Error.
    /// </summary>
    [Theory]
    [InlineData("C1", DiskLevel.Ok, IconLevel.Ok, false)]
    [InlineData("C1?", DiskLevel.Warning, IconLevel.Warning, true)]
    [InlineData("C1!", DiskLevel.Warning, IconLevel.Paused, false)]
    [InlineData("C1!", DiskLevel.Critical, IconLevel.Error, false)]
    public void The_icon_takes_the_worst_level_and_marks_test_mode(string lanes, DiskLevel disk, IconLevel level, bool marker)
        => Assert.Equal(new IconState(level, marker), IconStatePresenter.Compute(State(lanes, disk)));

    [Theory]
    [InlineData(IpcNotificationKind.Alert, true)]
    [InlineData(IpcNotificationKind.Health, false)]
    public void Only_alerts_become_toasts_and_their_text_is_the_reason_label(IpcNotificationKind kind, bool toast)
    {
        var notification = new IpcNotification(kind, "disk_space_low", "C1", AlertSeverity.Warning, At);

        Assert.Equal(toast, NotificationPresenter.IsToast(notification));
        // The text is checked for both kinds, so a Health notification is still localized to the
        // reason's English label even though it is not a toast.
        Assert.Equal(Lanmedor.Tray.Core.ReasonText.Resolve("disk_space_low").En, NotificationPresenter.Localize(notification, English).Text);
    }

    [Fact]
    public async Task Without_the_pipe_the_state_source_is_unreachable_and_reads_the_health_files_reason()
    {
        using var settings = new SettingsFixture();
        // The file's lastErrorCode "disk_space_critical" is the reason the source should report
        // once the pipe cannot be reached.
        var health = Path.Join(settings.DataRoot, "health.json");
        File.WriteAllText(health, """
            {"schemaVersion":"1.0","generatedAtUtc":"2026-03-14T09:00:00Z","serviceState":"stopped","rpVersion":"1.4.0",
             "lastSuccessfulConnectionAtUtc":null,"lastSuccessfulTransferAtUtc":null,"queueSize":0,"oldestItemAgeSeconds":null,
             "lastErrorCode":"disk_space_critical","volumes":{"root":{"freeBytes":1,"freePercent":0.1,"diskLevel":"critical","measuredAtUtc":"2026-03-14T09:00:00Z"},
             "rpData":{"freeBytes":1,"freePercent":0.1,"diskLevel":"critical","measuredAtUtc":"2026-03-14T09:00:00Z"}},"companies":[],
             "selfCheck":{"checkedAtUtc":"2026-03-14T09:00:00Z","passed":true,"failedChecks":[]}}
            """);
        // The pipe name gets a new Guid on each run, so no listener is expected to answer, and the
        // connect gives up after 200 ms.
        var channel = new IpcServiceStateChannel(
            ct => IpcClient.ConnectAsync("rp-absent-" + Guid.NewGuid().ToString("N"), TimeSpan.FromMilliseconds(200), ct), settings.Files, health);
        await using var state = new ServiceStateSource(channel, new Faults(), TimeProvider.System);

        await state.RefreshAsync(CancellationToken.None);

        // Status, the health file's reason code and the overall tray status are compared together
        // as one tuple.
        Assert.Equal((ServiceStatusKind.Unreachable, "disk_space_critical", TrayStatusKind.Unreachable), (state.Status, state.HealthReasonCode, state.Overall.Kind));
    }

    [Fact]
    public async Task A_refused_protocol_version_reports_a_newer_service()
    {
        // The channel connects, but every read fails with VersionMismatch.
        await using var state = new ServiceStateSource(new NewerChannel(), new Faults(), TimeProvider.System);
        NewerServiceEvidence? evidence = null;
        // The handler records the evidence the source raises, so the assertion can read it after
        // the refresh.
        state.NewerService += (_, e) => evidence = e;

        await state.RefreshAsync(CancellationToken.None);

        // The refused version is reported as a newer service, and the status still counts as
        // Unreachable.
        Assert.Equal((NewerServiceEvidence.VersionRefusal, ServiceStatusKind.Unreachable), (evidence, state.Status));
    }

    private sealed class Faults : IFaultReporter
    {
        public CancellationToken Lifetime => CancellationToken.None;

        /// <summary>
        /// Rethrowing makes any fault the source reports show up in the test instead of being
        /// swallowed.
        /// </summary>
        public void Report(Exception fault) => throw fault;
    }

    /// <summary>A service that answers every read with a refused protocol version.</summary>
    private sealed class NewerChannel : IServiceStateChannel, IServiceStateConnection
    {
        /// <summary>
        /// Each read yields an already faulted task, so the error reaches the caller when it
        /// awaits, not when it calls.
        /// </summary>
        private static Task<T> Refused<T>() => Task.FromException<T>(new IpcRefusedException(new(IpcErrorCodes.VersionMismatch, "ipcVersion 2 is not served")));

        /// <summary>
        /// The same object serves as both channel and connection, so connecting always succeeds.
        /// </summary>
        public Task<IServiceStateConnection?> ConnectAsync(CancellationToken cancellationToken) => Task.FromResult<IServiceStateConnection?>(this);

        public Task<string?> ReadHealthReasonAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);

        public bool IsClosed => false;

        /// <summary>
        /// The notification channel is never written to, so no notifications arrive.
        /// </summary>
        public ChannelReader<IpcNotification> Notifications { get; } = Channel.CreateUnbounded<IpcNotification>().Reader;

        public Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken) => Refused<GetStateResult>();

        public Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken) => Refused<GetSettingsResult>();

        /// <summary>
        /// Subscribing succeeds. Only the state, settings and capability reads are refused.
        /// </summary>
        public Task SubscribeAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task<GetCallerCapabilitiesResult> GetCallerCapabilitiesAsync(CancellationToken cancellationToken) => Refused<GetCallerCapabilitiesResult>();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
