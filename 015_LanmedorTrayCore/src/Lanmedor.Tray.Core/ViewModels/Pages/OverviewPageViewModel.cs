/*
 * Builds the Overview page's bindable values by recomputing each one from the shell context on
 * every read: the pushed service state, the setup session and the recent notification list. The
 * constructor subscribes to change events on those three sources, and each handler raises change
 * notifications for the properties that depend on it, so the page caches nothing except the info
 * bar message and the dismissed notices. Notices merge pause notices, key expiry notices and
 * pushed alerts, and a per-page dismissal set filters the pushed ones. Commands lead to the setup
 * wizard, the Companies page, the portal launcher or a service session that resets a breaker, and
 * their outcomes land in Message.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Companies;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>The Overview page: the service state headline and its detail line, the setup checklist while setup is incomplete, the notices (paused companies, key expiry, pushed diagnoses) with their action buttons, the audit metrics and the company table. Everything is re-read from the state the service pushes.</summary>
public sealed class OverviewPageViewModel : PageViewModel
{
    /// <summary>
    /// Backing field for Message; only ResumeAsync and OpenPortalAsync assign it.
    /// </summary>
    private InfoBarItem? _message;

    public OverviewPageViewModel(ShellContext context) : base(PageId.Overview, context)
    {
        // The availability predicate reads the live state each time it is evaluated;
        // OnStateChanged calls NotifyCanExecuteChanged so a bound button asks again after every
        // state push.
        OpenPortalCommand = new AsyncRelayCommand(OpenPortalAsync, context.Faults, () => Context.State.PortalAvailable);
        StartSetupCommand = context.Writes.Command(ct => Context.Setup.OpenAsync(SetupWizardStart.Resume, ct), context.Faults);

        // These subscriptions are what keep the computed properties current: a property that
        // starts reading a new source needs its raise added to the matching handler below.
        Context.State.PropertyChanged += OnStateChanged;
        Context.Setup.PropertyChanged += OnSetupChanged;
        Context.State.RecentNotifications.CollectionChanged += OnNotificationsChanged;
    }

    /// <summary>The headline band: its word from the overall tray status.</summary>
    public StatusText Headline => TrayStatusRule.Headline(Context.State.Overall);

    /// <summary>Its tone.</summary>
    public StatusTone HeroTone => Headline.Tone;

    /// <summary>Its text.</summary>
    public string HeadlineText => UiStrings.Shell.Get(Headline.Key, Context.Culture);

    /// <summary>The detail line: the status, any degraded or self-check reason, the last contact and the last transfer — or, before setup or first contact, the setup prompt.</summary>
    public string DetailText
    {
        get
        {
            var state = Context.State;
            var culture = Context.Culture;
            // Computed before both switches because the unreachable branch and the normal detail
            // list both start with this chip text.
            var chipKey = StatusPresenter.Chip(state.Status).Key;
            switch (state.Status)
            {
                // Unreachable is checked before the setup states. With no health reason code the
                // line is the plain unreachable text; with one it is the chip text and the reason
                // joined by " · ".
                case ServiceStatusKind.Unreachable:
                    return state.HealthReasonCode is null ? UiStrings.Tray.Get("ServiceUnreachable", culture) : UiStrings.Shell.Get(chipKey, culture) + " · " + StateFormat.Reason(state.HealthReasonCode, culture);
            }
            // Before setup or first contact the whole detail line is the setup prompt, with no
            // contact or transfer times.
            switch (state.Overall.Kind)
            {
                case TrayStatusKind.NotConfigured:
                    return UiStrings.Setup.Get("Hero_NotConfigured", culture);
                case TrayStatusKind.AwaitingFirstConnection:
                    return UiStrings.Setup.Get("Hero_Awaiting", culture);
            }
            var ipcState = state.State;
            var now = Context.Time.GetUtcNow();
            var zone = Context.Time.LocalTimeZone;
            // The list runs chip, optional degraded reason, optional self-check reason, last
            // contact and last transfer. For example, a degraded state that has a reason but no
            // failed self-check yields four parts. When ipcState is null, both time helpers
            // receive null.
            var parts = new List<string> { UiStrings.Shell.Get(chipKey, culture) };
            if (ipcState?.DegradedReasonCode is { } reason) parts.Add(StateFormat.Reason(reason, culture));
            // Matches only when the overall kind is SelfCheckFailed and its ReasonCode is
            // non-null.
            if (state.Overall is { Kind: TrayStatusKind.SelfCheckFailed, ReasonCode: { } check }) parts.Add(StateFormat.Reason(check, culture));
            parts.Add(UiStrings.PagesB.Format("Overview_LastContact", culture, StateFormat.Ago(ipcState?.LastSuccessfulConnectionAtUtc, now, zone, culture)));
            parts.Add(UiStrings.PagesB.Format("Overview_LastTransfer", culture, StateFormat.LocalDateTime(ipcState?.LastSuccessfulTransferAtUtc, now, zone, culture)));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Whether the authenticated portal can be opened.</summary>
    public bool PortalAvailable => Context.State.PortalAvailable;

    /// <summary>Whether the setup checklist shows — while setup is incomplete and the desk may manage.</summary>
    public bool ShowSetup => Context.State.Overall.SetupIncomplete && Context.Writes.CanManage;

    /// <summary>Resume setup where it stopped.</summary>
    public AsyncRelayCommand StartSetupCommand { get; }

    /// <summary>The checklist, the rows' shared snapshot.</summary>
    public IReadOnlyList<SetupChecklistRow> Checklist
    {
        get
        {
            // Each read evaluates the checklist again and builds new rows and new commands.
            var items = SetupChecklist.Evaluate(Context.State.Settings, Context.State.Overall, Context.Setup.LastCheck);
            var rows = new List<SetupChecklistRow>();
            rows.AddRange(items.Select(i => new SetupChecklistRow(
                i,
                ((int)i.Item + 1).ToString(Context.Culture),
                UiStrings.Setup.Get("List_" + i.Item.ToString() + "_Title", Context.Culture),
                UiStrings.Setup.Get("List_" + i.Item.ToString() + "_Text", Context.Culture),
                UiStrings.Setup.Get("List_" + i.Item.ToString() + "_Action", Context.Culture),
                Context.Writes.Command(ct => ChecklistActionAsync(i.Item, ct), Context.Faults, () => i.IsAvailable))));
            return rows;
        }
    }

    /// <summary>The progress line: “n of m done.”</summary>
    public string ChecklistProgressText
    {
        get
        {
            // This getter evaluates the checklist on its own rather than reusing Checklist, so it
            // reflects the sources at the moment it is read.
            var items = SetupChecklist.Evaluate(Context.State.Settings, Context.State.Overall, Context.Setup.LastCheck);
            return UiStrings.Setup.Format("List_Progress", Context.Culture, SetupChecklist.DoneCount(items), items.Count);
        }
    }

    /// <summary>The progress fraction, 0..100, for the bar.</summary>
    public double ChecklistProgress
    {
        get
        {
            var items = SetupChecklist.Evaluate(Context.State.Settings, Context.State.Overall, Context.Setup.LastCheck);
            // Multiplying by 100.0 first makes the division floating-point; for example, 2 done of
            // 5 items gives 40.
            return 100.0 * SetupChecklist.DoneCount(items) / items.Count;
        }
    }

    /// <summary>Open the authenticated portal, with a warning when no portal address is set.</summary>
    public AsyncRelayCommand OpenPortalCommand { get; }

    /// <summary>The page's info bar line.</summary>
    public InfoBarItem? Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    /// <summary>The notices above the cards: 1) per company with a pause (resume, or change key when the breaker has not tripped), 2) key expiring or expired (change key), 3) the pushed diagnosis notices not already covered, each dismissable.</summary>
    public IReadOnlyList<OverviewNotice> Notices
    {
        get
        {
            var state = Context.State.State;
            // Until a snapshot arrives there are no notices at all, not even pushed ones.
            if (state is null) return [];
            var culture = Context.Culture;
            var now = Context.Time.GetUtcNow();
            List<OverviewNotice> notices = [];
            // Holds the companies that received a key notice here, so PushedNotices can drop a
            // duplicate pushed key_expiring alert for them.
            var expiring = new HashSet<string>(StringComparer.Ordinal);
            // Pause notices come first, one per company paused in either direction.
            foreach (var lane in state.Companies.Where(c => c.OutboundPaused || c.InboundPaused)) notices.Add(PauseNotice(lane));
            foreach (var lane in state.Companies)
            {
                // the settings read is the fallback for snapshots without the service's expiry
                var expires = lane.KeyExpiresAtUtc ?? SettingsOf(lane.CompanyId)?.KeyExpiresAt;
                // Skipped when KeyExpiryText gives no text for this date or when no expiry date is
                // known from the snapshot or the settings.
                if (CompanyCardViewModel.KeyExpiryText(expires, now, culture) is null || expires is null) continue;
                var at = expires.Value;
                expiring.Add(lane.CompanyId);
                // An expiry at or before now counts as expired and gets Error tone; a later one
                // gets Warning tone and the remaining day count.
                var message = at <= now
                    ? UiStrings.PagesB.Format("Overview_KeyExpired", culture, lane.CompanyId)
                    : UiStrings.PagesB.Format("Overview_KeyExpiresIn", culture, lane.CompanyId, StateFormat.Days(StateFormat.DaysUntil(at, now)!.Value, culture));
                // The code "key_expiring" is the same string PushedNotices compares against.
                notices.Add(new(at <= now ? StatusTone.Error : StatusTone.Warning, message, UiStrings.PagesB.Get("Overview_KeyExpiryHint", culture), UiStrings.PagesB.Get("Overview_ChangeKey", culture), ChangeKeyCommand(lane.CompanyId)) { CompanyId = lane.CompanyId, Code = "key_expiring" });
            }
            // Pushed alerts go last, after the notices built from the snapshot.
            notices.AddRange(PushedNotices(state, expiring));
            return notices;
        }
    }

    /// <summary>Whether the notice panel shows.</summary>
    public bool HasNotices => Notices.Count > 0;

    /// <summary>The audit cards: queue size, oldest age, disk, update. Before setup is complete the first two are the queue placeholder and the last contact.</summary>
    public IReadOnlyList<OverviewMetric> Metrics
    {
        get
        {
            var state = Context.State.State;
            var settings = Context.State.Settings;
            var culture = Context.Culture;
            var dash = StateFormat.Dash(culture);
            var disk = StatusPresenter.Disk(state);
            // While setup is incomplete, the first two cards become a queue placeholder and a
            // last-contact card.
            var setup = Context.State.Overall.SetupIncomplete;
            var lastContact = state?.LastSuccessfulConnectionAtUtc;
            return
            [
                !setup
                    ? new(UiStrings.PagesB.Get("Metric_Queue", culture), StateFormat.Count(state?.QueueSize, culture), UiStrings.PagesB.Get("Metric_QueueCaption", culture), StatusTone.Neutral)
                    : new(UiStrings.PagesB.Get("Metric_Queue", culture), dash, UiStrings.Setup.Get("Metric_AfterSetup", culture), StatusTone.Neutral),
                !setup
                    ? new(UiStrings.PagesB.Get("Metric_Oldest", culture), StateFormat.Age(state?.QueueSize is > 0 ? state.OldestItemAgeSeconds : null, culture), UiStrings.PagesB.Get("Metric_OldestCaption", culture), StatusTone.Neutral)
                    : new(UiStrings.Setup.Get("Metric_LastContact", culture), lastContact is null ? UiStrings.Setup.Get("Value_Never", culture) : StateFormat.Ago(lastContact, Context.Time.GetUtcNow(), Context.Time.LocalTimeZone, culture), UiStrings.Setup.Get(lastContact is null ? "Metric_LastContactNever" : "Metric_LastContactCaption", culture), StatusTone.Neutral),
                new(UiStrings.PagesB.Get("Metric_Disk", culture), StateFormat.Percent(state?.DiskFreePercent, culture), state is null ? dash : UiStrings.Shell.Get(disk.Key, culture), disk.Tone),
                new(UiStrings.PagesB.Get("Metric_Update", culture), UpdateValue(state, settings), settings is null ? dash : UiStrings.PagesB.Format("Metric_UpdateWindow", culture, settings.Update.WindowStart, settings.Update.WindowEnd), UpdateTone(state, settings))
            ];
        }
    }

    /// <summary>The section's title (the shell navigation's).</summary>
    public string CompaniesTitle => UiStrings.Shell.Get(ShellKeys.Nav(PageId.Companies), Context.Culture);

    /// <summary>Each company with its mode, branch/module summary and the two lane states.</summary>
    public IReadOnlyList<OverviewCompanyRow> Companies
    {
        get
        {
            var culture = Context.Culture;
            List<OverviewCompanyRow> rows = [];
            rows.AddRange((Context.State.State?.Companies ?? []).Select(lane =>
            {
                var settings = SettingsOf(lane.CompanyId);
                // Coverage is a dash when there are no settings or no branches. Otherwise it lists
                // the distinct Dic values (compared ordinally) and the distinct modules named
                // through AgendaNames; for example, branches (A, m1) and (A, m2) give "A" and two
                // module names.
                var coverage = settings is null || settings.Branches.Count == 0
                    ? StateFormat.Dash(culture)
                    : UiStrings.PagesB.Format("Overview_CompanyDetail", culture, string.Join(", ", settings.Branches.Select(b => b.Dic).Distinct(StringComparer.Ordinal)), string.Join(", ", settings.Branches.Select(b => b.Module).Distinct().Select(m => Lanmedor.Tray.Core.ViewModels.Dialogs.AgendaNames.Name(m, culture))));
                // A paused direction shows Error tone and a running one shows Ok; the boolean
                // marks Sandbox mode.
                return new OverviewCompanyRow(lane.CompanyId, StateFormat.Mode(lane.Mode, culture), lane.Mode == CompanyMode.Sandbox, coverage, new(UiStrings.PagesB.Get(lane.OutboundPaused ? "Overview_OutboundPaused" : "Overview_OutboundRunning", culture), lane.OutboundPaused ? StatusTone.Error : StatusTone.Ok), new(UiStrings.PagesB.Get(lane.InboundPaused ? "Overview_InboundPaused" : "Overview_InboundRunning", culture), lane.InboundPaused ? StatusTone.Error : StatusTone.Ok));
            }));
            return rows;
        }
    }

    /// <summary>Whether the panel shows.</summary>
    public bool HasCompanies => Companies.Count > 0;

    /// <summary>Its text: an empty panel is the "no company added" line, otherwise the muted dash of a snapshot not yet read.</summary>
    public string NoCompaniesText => Context.State.State is null
        ? StateFormat.Dash(Context.Culture)
        : UiStrings.PagesB.Get("Companies_Empty", Context.Culture);

    /// <summary>Reset a tripped breaker through the service session.</summary>
    public async Task ResumeAsync(string companyId, CancellationToken cancellationToken)
    {
        // The session is disposed asynchronously when the method returns, after the reset result
        // has been read.
        await using var session = Context.Sessions.Open();
        var result = await ChangeConfirmation.ResetBreakerAsync(Context, session, companyId, cancellationToken).ConfigureAwait(true);
        // On a successful reset the message is Ok with a refresh action. Any other outcome takes
        // its tone from RuntimeRefusalRule and falls back to Neutral when that returns null.
        if (result.Outcome == ResetBreakerOutcome.Reset)
        {
            // The action key and delegate let the info bar trigger an immediate state refresh.
            Message = new(StatusTone.Ok, UiStrings.PagesB.Get("Overview_Resumed", Context.Culture), null, UiText.RefreshNowKey, cancellationToken => Context.State.RefreshAsync(cancellationToken));
            return;
        }
        var refusal = RuntimeRefusalRule.Resume(result.Outcome, result.ReasonCode);
        Message = new(refusal?.Tone ?? StatusTone.Neutral, ResetBreakerOutcomeUi.Message(result.Outcome, result.ReasonCode, Context.Culture), null, UiText.RefreshNowKey, cancellationToken => Context.State.RefreshAsync(cancellationToken));
    }

    private OverviewNotice PauseNotice(CompanyLaneSnapshot lane)
    {
        var culture = Context.Culture;
        // scope is the outbound flag and other is the inbound flag. The caller passes only paused
        // lanes, so when outbound is not set the inbound text applies.
        bool scope = lane.OutboundPaused, other = lane.InboundPaused;
        var message = UiStrings.PagesB.Format(scope && other ? "Overview_PausedBoth" : scope ? "Overview_PausedOutbound" : "Overview_PausedInbound", culture, lane.CompanyId);
        // Only an explicit false selects the key hint and a change-key action; true or null
        // selects the resume hint and a resume action.
        var detail = UiStrings.PagesB.Format(lane.BreakerTripped == false ? "Overview_PausedKeyHint" : "Overview_PausedResumeHint", culture, StateFormat.Reason(lane.PauseCode, culture));
        // The resume button gets a distinct label when outbound is paused.
        return lane.BreakerTripped == false
            ? new(StatusTone.Error, message, detail, UiStrings.PagesB.Get("Overview_ChangeKey", culture), ChangeKeyCommand(lane.CompanyId)) { CompanyId = lane.CompanyId, Code = lane.PauseCode }
            : new(StatusTone.Error, message, detail, UiStrings.PagesB.Get(lane.OutboundPaused ? "Overview_ResumeOutbound" : "Overview_Resume", culture), Context.Writes.Command(ct => ResumeAsync(lane.CompanyId, ct), Context.Faults)) { CompanyId = lane.CompanyId, Code = lane.PauseCode };
    }

    private IEnumerable<OverviewNotice> PushedNotices(GetStateResult state, HashSet<string> expiring)
    {
        var culture = Context.Culture;
        return Context.State.RecentNotifications
            .Where(n => n.Kind == IpcNotificationKind.Alert && !_dismissed.Contains((n.Code, n.CompanyId, n.AtUtc)))
            .Where(n => n.CompanyId is not { } companyId || !string.Equals(n.Code, "key_expiring", StringComparison.Ordinal) || !expiring.Contains(companyId))
            .Where(n => !state.Companies.Any(c => string.Equals(c.CompanyId, n.CompanyId, StringComparison.Ordinal) && string.Equals(c.PauseCode, n.Code, StringComparison.Ordinal)))
            .GroupBy(n => (n.Code, n.CompanyId))
            .Select(g => g.First())
            .Select(n =>
            {
                var reason = StateFormat.Reason(n.Code, culture);
                var message = n.CompanyId is { } companyId ? UiStrings.PagesB.Format("Overview_CompanyNotice", culture, companyId, reason) : reason;
                // Error and Critical map to Error tone, Warning to Warning, and anything else to
                // Neutral.
                var tone = n.Severity switch { AlertSeverity.Error or AlertSeverity.Critical => StatusTone.Error, AlertSeverity.Warning => StatusTone.Warning, _ => StatusTone.Neutral };
                // Pushed notices have no action button; their only command dismisses them.
                return new OverviewNotice(tone, message, null, null, null, new RelayCommand(() => DismissNotice(n))) { CompanyId = n.CompanyId, Code = n.Code };
            });
    }

    /// <summary>
    /// Dismissals live only in this page instance and are matched by code, company and time
    /// together.
    /// </summary>
    private readonly HashSet<(string Code, string? CompanyId, DateTimeOffset At)> _dismissed = [];

    private void DismissNotice(IpcNotification notification)
    {
        _dismissed.Add((notification.Code, notification.CompanyId, notification.AtUtc));
        // Raised directly because dismissing changes no state or notification event.
        RaiseNotices();
    }

    /// <summary>
    /// Navigates first, then starts the change-key flow only if the navigator is a ShellNavigator
    /// and resolves the Companies page; otherwise only the navigation happens.
    /// </summary>
    private AsyncRelayCommand ChangeKeyCommand(string companyId)
        => new(async ct =>
        {
            // the key moves through the companies section's own change flow
            await Context.Navigation.NavigateAsync(PageId.Companies, ct).ConfigureAwait(true);
            if (Context.Navigation is ShellNavigator shell && shell.Page(PageId.Companies) is CompaniesPageViewModel companies)
                await companies.StartChangeKeyAsync(companyId, ct).ConfigureAwait(true);
        }, Context.Faults);

    /// <summary>
    /// Precedence runs disabled, then trust explicitly missing, then pending, then none pending;
    /// missing state or settings gives a dash.
    /// </summary>
    private string UpdateValue(GetStateResult? state, RpSettingsV1? settings)
    {
        var culture = Context.Culture;
        if (state is null || settings is null) return StateFormat.Dash(culture);
        var key = !settings.Update.Enabled ? "Update_Disabled"
            : state.UpdateTrustMissing == true ? "Update_TrustMissing"
            : state.UpdatePending ? "Update_Pending" : "Update_NonePending";
        return UiStrings.PagesB.Get(key, culture);
    }

    /// <summary>
    /// Warning only when updates are enabled and trust is explicitly missing, which matches the
    /// "Update_TrustMissing" text.
    /// </summary>
    private static StatusTone UpdateTone(GetStateResult? state, RpSettingsV1? settings)
        => settings is not null && settings.Update.Enabled && state is not null && state.UpdateTrustMissing == true ? StatusTone.Warning : StatusTone.Neutral;

    /// <summary>
    /// Returns the first company settings entry with an ordinally equal id, or null when settings
    /// are absent or no entry matches.
    /// </summary>
    private Lanmedor.Contracts.Settings.CompanySettingsV1? SettingsOf(string companyId)
        => Context.State.Settings?.Companies.FirstOrDefault(c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal));

    private async Task OpenPortalAsync(CancellationToken cancellationToken)
    {
        await using var session = Context.Sessions.Open();
        var outcome = await PortalLauncher.OpenAsync(session, Context.Urls, cancellationToken).ConfigureAwait(true);
        // Only the missing-URL outcome sets the info bar; other outcomes leave Message unchanged.
        if (outcome == PortalOpenOutcome.NoPortalUrl) Message = new(StatusTone.Warning, UiStrings.Tray.Get("PortalUrlUnset", Context.Culture), null);
    }

    /// <summary>
    /// Raises every state-derived property whatever e.PropertyName says, then chains into
    /// OnSetupChanged because the checklist also reads state.
    /// </summary>
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(HeroTone));
        OnPropertyChanged(nameof(HeadlineText));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(PortalAvailable));
        OnPropertyChanged(nameof(Metrics));
        OnPropertyChanged(nameof(Companies));
        OnPropertyChanged(nameof(HasCompanies));
        OnPropertyChanged(nameof(NoCompaniesText));
        OpenPortalCommand.NotifyCanExecuteChanged();
        RaiseNotices();
        OnSetupChanged(sender, e);
    }

    /// <summary>
    /// The setup properties read both the setup session and the state, so both handlers lead here.
    /// </summary>
    private void OnSetupChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ShowSetup));
        OnPropertyChanged(nameof(Checklist));
        OnPropertyChanged(nameof(ChecklistProgressText));
        OnPropertyChanged(nameof(ChecklistProgress));
    }

    private async Task ChecklistActionAsync(SetupItem item, CancellationToken cancellationToken)
    {
        switch (item)
        {
            // Folder and connection check open the wizard at their own step; every other item
            // leads to the Companies page and starts its add-company flow.
            case SetupItem.Folder:
                await Context.Setup.OpenAsync(SetupWizardStart.Folder, cancellationToken).ConfigureAwait(true);
                break;
            case SetupItem.ConnectionCheck:
                await Context.Setup.OpenAsync(SetupWizardStart.ConnectionCheck, cancellationToken).ConfigureAwait(true);
                break;
            default:
                await Context.Navigation.NavigateAsync(PageId.Companies, cancellationToken).ConfigureAwait(true);
                if (Context.Navigation is ShellNavigator shell && shell.Page(PageId.Companies) is CompaniesPageViewModel companies)
                    await companies.StartAddCompanyAsync(cancellationToken).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// Any change to the notification collection, whether an add, remove or reset, rebuilds the
    /// notices.
    /// </summary>
    private void OnNotificationsChanged(object? sender, NotifyCollectionChangedEventArgs e) => RaiseNotices();

    private void RaiseNotices()
    {
        OnPropertyChanged(nameof(Notices));
        OnPropertyChanged(nameof(HasNotices));
    }
}
