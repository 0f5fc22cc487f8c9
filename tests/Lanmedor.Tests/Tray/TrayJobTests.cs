using Lanmedor.Contracts;
using Lanmedor.Tray.Core.Mvvm;
using DiskLevel = Lanmedor.Core.Disk.DiskLevel;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Pages;

namespace Lanmedor.Tests.Tray;

/// <summary>The tray's jobs, each through its view model over the pipe to a running engine.</summary>
public sealed class TrayJobTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task The_state_source_reads_the_engine_and_pumps_its_notifications()
    {
        await using var tray = new TrayHarness();
        tray.Ipc.Engine.State = new GetStateResult(DateTimeOffset.UnixEpoch, [new("C1", CompanyMode.Live, false, false, null)], DiskLevel.Ok, false,
            QueueSize: 3, LastSuccessfulConnectionAtUtc: DateTimeOffset.UnixEpoch, FailedSelfChecks: []);
        var received = new TaskCompletionSource<IpcNotification>();
        tray.State.NotificationReceived += (_, n) => received.TrySetResult(n);

        await tray.State.RefreshAsync(Ct);
        tray.Ipc.Engine.Raise(new IpcNotification(IpcNotificationKind.Alert, "disk_space_low", null, AlertSeverity.Warning, DateTimeOffset.UnixEpoch));

        Assert.Equal((ServiceStatusKind.Running, TrayStatusKind.Ok, true), (tray.State.Status, tray.State.Overall.Kind, tray.State.Access.IsAdmin));
        Assert.Equal(["C1", "C2"], tray.State.Settings!.Companies.Select(c => c.CompanyId));
        Assert.Equal("disk_space_low", (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).Code);
        Assert.Single(tray.State.RecentNotifications);
    }

    [Fact]
    public async Task The_overview_shows_a_paused_company_and_resumes_it_through_a_confirmed_reset()
    {
        await using var tray = new TrayHarness();
        tray.Ipc.Engine.State = new GetStateResult(DateTimeOffset.UnixEpoch,
            [new("C1", CompanyMode.Live, true, false, "send_exhausted", BreakerTripped: true)], DiskLevel.Ok, false);
        await tray.State.RefreshAsync(Ct);
        var overview = tray.Page<OverviewPageViewModel>(PageId.Overview);

        var notice = Assert.Single(overview.Notices);
        await ((AsyncRelayCommand)notice.Action!).ExecuteAsync();

        Assert.Equal("A company is paused", overview.HeadlineText);
        Assert.Equal(["C1"], tray.Ipc.Engine.BreakersReset);
        Assert.Equal((StatusTone.Ok, "The company was resumed."), (overview.Message!.Tone, overview.Message.Title));
        Assert.Empty(tray.Faults);
    }
}
