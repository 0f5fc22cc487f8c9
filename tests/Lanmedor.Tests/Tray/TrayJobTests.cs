/*
 * Runs each tray job through its view model against a TrayHarness, so every call crosses the named
 * pipe to the engine double and the settings service behind it. Tests set the double's reported
 * state, refresh the state source, and drive commands or page saves. They then read back the
 * settings service, the secret store, the policy file or the change log to see the change land.
 * Dialogs raised along the way are answered by the harness, which confirms change summaries unless
 * a test swaps in its own Answer.
 */
using Lanmedor.Contracts;
using Lanmedor.Tray.Core.Mvvm;
using DiskLevel = Lanmedor.Core.Disk.DiskLevel;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tests.Ipc;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Pages;
using Lanmedor.Tray.Core.ViewModels.Routing;
using Lanmedor.Tray.Core.ViewModels.Setup;
using Lanmedor.Tray.Core.Wizard;

namespace Lanmedor.Tests.Tray;

/// <summary>The tray's jobs, each through its view model over the pipe to a running engine.</summary>
public sealed class TrayJobTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task The_state_source_reads_the_engine_and_pumps_its_notifications()
    {
        await using var tray = new TrayHarness();
        // The reported state lists only C1; the company list asserted later comes from the
        // engine's settings, which hold C1 and C2.
        tray.Ipc.Engine.State = new GetStateResult(DateTimeOffset.UnixEpoch, [new("C1", CompanyMode.Live, false, false, null)], DiskLevel.Ok, false,
            QueueSize: 3, LastSuccessfulConnectionAtUtc: DateTimeOffset.UnixEpoch, FailedSelfChecks: []);
        // Completes on the first notification; TrySetResult ignores any later ones.
        var received = new TaskCompletionSource<IpcNotification>();
        tray.State.NotificationReceived += (_, n) => received.TrySetResult(n);

        await tray.State.RefreshAsync(Ct);
        tray.Ipc.Engine.Raise(new IpcNotification(IpcNotificationKind.Alert, "disk_space_low", null, AlertSeverity.Warning, DateTimeOffset.UnixEpoch));

        Assert.Equal((ServiceStatusKind.Running, TrayStatusKind.Ok, true), (tray.State.Status, tray.State.Overall.Kind, tray.State.Access.IsAdmin));
        Assert.Equal(["C1", "C2"], tray.State.Settings!.Companies.Select(c => c.CompanyId));
        // The ten-second bound makes a missing notification fail the test instead of hanging it.
        Assert.Equal("disk_space_low", (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).Code);
        Assert.Single(tray.State.RecentNotifications);
    }

    [Fact]
    public async Task Setup_left_unfinished_is_prompted_for_once()
    {
        await using var tray = new TrayHarness();

        // Two refreshes, yet only one toast, because FirstRun records that the prompt was already
        // shown.
        await tray.State.RefreshAsync(Ct);
        await tray.State.RefreshAsync(Ct);

        Assert.Equal((TrayStatusKind.NotConfigured, true), (tray.State.Overall.Kind, (await tray.Context.FirstRun.LoadAsync(Ct)).SetupPromptShown));
        Assert.Equal(["Setup is not finished"], tray.Toasts);
    }

    [Fact]
    public async Task The_overview_shows_a_paused_company_and_resumes_it_through_a_confirmed_reset()
    {
        await using var tray = new TrayHarness();
        // A tripped breaker on C1 yields a single overview notice whose action resets it.
        tray.Ipc.Engine.State = new GetStateResult(DateTimeOffset.UnixEpoch,
            [new("C1", CompanyMode.Live, true, false, "send_exhausted", BreakerTripped: true)], DiskLevel.Ok, false);
        await tray.State.RefreshAsync(Ct);
        var overview = tray.Page<OverviewPageViewModel>(PageId.Overview);

        var notice = Assert.Single(overview.Notices);
        // Cast to await the command rather than fire it and forget.
        await ((AsyncRelayCommand)notice.Action!).ExecuteAsync();

        Assert.Equal("A company is paused", overview.HeadlineText);
        Assert.Equal(["C1"], tray.Ipc.Engine.BreakersReset);
        Assert.Equal((StatusTone.Ok, "The company was resumed."), (overview.Message!.Tone, overview.Message.Title));
        Assert.Empty(tray.Faults);
    }

    [Fact]
    public async Task A_company_is_added_with_its_key_through_the_add_company_dialog()
    {
        await using var tray = new TrayHarness();
        await using var session = tray.Context.Sessions.Open();
        // The dialog starts from the current settings fetched through the same session it later
        // proposes on.
        var dialog = new AddCompanyDialogViewModel(tray.Context, session, (await session.GetSettingsAsync(Ct)).Settings);

        // The engine double answers the key test with KeyDic, which becomes both the new company's
        // id and its PU branch DIC.
        await dialog.TestKeyAsync("rp-key-1");
        await dialog.NextCommand.ExecuteAsync(); // the folders found
        await dialog.NextCommand.ExecuteAsync(); // the review
        await dialog.NextCommand.ExecuteAsync(); // propose, confirm the summary

        var added = (await session.GetSettingsAsync(Ct)).Settings.Companies.Single(c => c.CompanyId == IpcHarness.EngineDouble.KeyDic);
        Assert.Equal((ModuleId.PU, IpcHarness.EngineDouble.KeyDic), (added.Branches.Single().Module, added.Branches.Single().Dic));
        // The key is stored wrapped with its origin; TryOpen unwraps it so the plain value can be
        // compared.
        Assert.True(KeyOriginBinding.TryOpen(tray.Ipc.Settings.Secrets.Keys[IpcHarness.EngineDouble.KeyDic], out _, out var key));
        Assert.Equal("rp-key-1", key.Reveal());
        Assert.Empty(tray.Faults);
    }

    [Fact]
    public async Task The_routing_page_adds_a_rule_and_saves_it_through_a_confirmed_change()
    {
        await using var tray = new TrayHarness();
        await tray.Navigator.NavigateAsync(PageId.Routing, Ct);
        var routing = tray.Page<RoutingPageViewModel>(PageId.Routing);
        // Keeps the default answer and wraps it: the rule dialog is filled and saved, then every
        // dialog is still passed on, so the later summary is confirmed.
        var confirm = tray.Answer;
        tray.Answer = dialog =>
        {
            if (dialog is RoutingRuleDialogViewModel rule)
            {
                (rule.ParticipantId, rule.SelectedCompany) = ("0245:2020000002", "C2");
                rule.SelectedTarget = rule.Targets[0];
                rule.SaveCommand.Execute(null);
            }

            confirm(dialog);
        };

        await routing.AddRuleCommand.ExecuteAsync();
        // Adding a rule only edits the page; SaveAsync is what proposes and confirms the change.
        await routing.SaveAsync(Ct);

        Assert.Equal("The settings were saved.", routing.Notice);
        Assert.Contains(tray.Ipc.Settings.Service.Current.Routing, r => (r.ParticipantId, r.CompanyId) == ("0245:2020000002", "C2"));
    }

    [Fact]
    public async Task The_updates_page_saves_the_update_window()
    {
        await using var tray = new TrayHarness();
        await tray.Navigator.NavigateAsync(PageId.Updates, Ct);
        var updates = tray.Page<UpdatesPageViewModel>(PageId.Updates);

        (updates.WindowStart, updates.WindowEnd) = ("01:30", "04:00");
        await updates.SaveAsync(Ct);

        Assert.Equal(("01:30", "04:00"), (tray.Ipc.Settings.Service.Current.Update.WindowStart, tray.Ipc.Settings.Service.Current.Update.WindowEnd));
        Assert.False(updates.HasUnsavedChanges);
    }

    [Fact]
    public async Task The_settings_page_saves_the_scan_interval_and_the_disk_thresholds_in_percent_and_the_change_log_page_shows_them()
    {
        await using var tray = new TrayHarness();
        await tray.Navigator.NavigateAsync(PageId.Settings, Ct);
        var settings = tray.Page<SettingsPageViewModel>(PageId.Settings);

        // The default warning fraction 0.10 is shown as whole percent "10". Entered percents are
        // stored as fractions: "15" becomes 0.15 and "6" becomes 0.06.
        Assert.Equal("10", settings.WarningPercent);
        (settings.ScanInterval, settings.WarningPercent, settings.CriticalPercent) = ("12", "15", "6");
        await settings.SaveAsync(Ct);
        await tray.Navigator.NavigateAsync(PageId.ChangeLog, Ct);

        var current = tray.Ipc.Settings.Service.Current;
        Assert.Equal((12, 0.15, 0.06), (current.ScanIntervalSeconds, current.Disk.WarningPercent, current.Disk.CriticalPercent));
        var entries = tray.Page<ChangeLogPageViewModel>(PageId.ChangeLog).Entries;
        Assert.All(entries, entry => Assert.Equal(@"PC\anna", entry.Who));
        Assert.Contains(entries, entry => entry.What.Contains("15 %", StringComparison.Ordinal));
    }

    [Fact]
    public async Task The_setup_wizard_runs_the_connection_check_and_records_it()
    {
        await using var tray = new TrayHarness();
        await tray.State.RefreshAsync(Ct);
        SetupWizardDialogViewModel? wizard = null;
        // Closes the wizard once its check completes; the continuation runs on the default
        // scheduler, not on the test's context.
        tray.Answer = dialog =>
        {
            wizard = (SetupWizardDialogViewModel)dialog;
            _ = wizard.PendingCheck.ContinueWith(_ => wizard.Close(), TaskScheduler.Default);
        };

        await tray.Context.Setup.OpenAsync(SetupWizardStart.ConnectionCheck, Ct);

        Assert.Equal(SetupWizardStep.Check, wizard!.Step);
        Assert.False(wizard.CheckPassed);
        // Three check rows; the third, about C2's key, carries Error tone, which is why
        // CheckPassed is false.
        Assert.Equal([StatusTone.Ok, StatusTone.Ok, StatusTone.Error], wizard.CheckRows.Select(r => r.Tone));
        Assert.Equal("The key of company C2 is valid", wizard.CheckRows[2].Title);
        // The ?? throw gives a clear message when LastCheck is null; otherwise the value is
        // compared with itself.
        Assert.Same(tray.Context.Setup.LastCheck, tray.Context.Setup.LastCheck ?? throw new InvalidOperationException("The check was not recorded."));
    }

    [Fact]
    public async Task The_write_access_wizard_proposes_an_access_change_and_confirms_it()
    {
        await using var tray = new TrayHarness();
        await tray.State.RefreshAsync(Ct);
        var wizard = new WriteAccessWizard(tray.Context);

        await wizard.StartAsync(Ct);
        // Selecting "interactive" is what the confirmed change later writes into the policy file.
        wizard.Current!.Options.Single(o => o.Id == "interactive").IsSelected = true;
        await wizard.NextCommand.ExecuteAsync();
        var summary = wizard.Current!;
        await wizard.ConfirmCommand.ExecuteAsync();

        Assert.Equal((WizardScreenKind.Summary, WizardScreenKind.Result), (summary.Kind, wizard.Current!.Kind));
        Assert.Contains("\"interactive\"", File.ReadAllText(tray.Ipc.Policy.FilePath));
    }
}
