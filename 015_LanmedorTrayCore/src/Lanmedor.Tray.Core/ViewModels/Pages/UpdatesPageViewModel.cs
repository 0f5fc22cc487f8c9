using System.ComponentModel;
using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.ViewModels.Settings;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Settings;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>
/// Maintenance windows and the manual update command.
/// </summary>
public sealed class UpdatesPageViewModel : ServiceSettingsPageViewModel
{
    private bool _enabled;
    private string _windowStart = string.Empty;
    private string _windowEnd = string.Empty;
    private string? _postponeResult;
    private StatusTone _postponeTone;

    public UpdatesPageViewModel(ShellContext context)
        : this(context, confirm: null)
    {
    }

    internal UpdatesPageViewModel(ShellContext context, IConfirmChangeDialog? confirm)
        : base(PageId.Updates, context, confirm)
    {
        // The command is enabled only while an update is pending. OnStateChanged requeries it
        // whenever the service state is replaced.
        PostponeCommand = context.Writes.Command(
            PostponeAsync,
            context.Faults,
            () => IsUpdatePending);

        // This subscription keeps IsUpdatePending, HasNoPendingUpdate and the command's enablement
        // in step with the service.
        context.State.PropertyChanged += OnStateChanged;

        string? channel = context.Build.Channel;
        // Computed once at construction. A build with no channel shows the bare version.
        VersionText = channel is null
            ? context.Build.Version
            : LaneText.Format("Updates_VersionChannel", context.Culture, context.Build.Version, channel);
    }

    /// <summary>The version of this tray build, never the service's.</summary>
    public string VersionText { get; }

    /// <summary>
    /// A state that has not loaded yet counts as no pending update.
    /// </summary>
    public bool IsUpdatePending => Context.State.State?.UpdatePending == true;

    /// <summary>
    /// The empty case carries no copy of its own. Its absence is the whole
    /// message, and a sentence here would restate it.
    /// </summary>
    public bool HasNoPendingUpdate => !IsUpdatePending;

    /// <summary>
    /// What the pending row will do, as settings actually stand.
    ///
    /// Empty until settings have loaded. The baseline is the only honest
    /// source: ServiceStateV1 deliberately does not carry the maintenance
    /// window, and the page must not invent one from its own defaults.
    /// </summary>
    public string PendingDetail
    {
        get
        {
            UpdateSettingsV1? update = Baseline?.Update;
            if (update is null)
            {
                return string.Empty;
            }

            return update.Enabled
                ? LaneText.Format("Updates_PendingWindow", Context.Culture, update.WindowStart, update.WindowEnd)
                : LaneText.Get("Updates_PendingDisabled", Context.Culture);
        }
    }

    /// <summary>
    /// Postpone the pending update.
    /// </summary>
    public AsyncRelayCommand PostponeCommand { get; }

    /// <summary>
    /// What the last postpone attempt did. Its own lane, separate from the two
    /// the settings surface uses: this is an action's result, and it stands
    /// until the next attempt, where a saved value would have cleared it.
    /// </summary>
    public string? PostponeResult
    {
        get => _postponeResult;
        private set
        {
            if (SetProperty(ref _postponeResult, value))
            {
                OnPropertyChanged(nameof(HasPostponeResult));
            }
        }
    }

    public bool HasPostponeResult => _postponeResult is not null;

    public StatusTone PostponeTone
    {
        get => _postponeTone;
        private set => SetProperty(ref _postponeTone, value);
    }

    /// <summary>
    /// Automatic install.
    /// </summary>
    public bool AutoUpdateEnabled
    {
        get => _enabled;
        set
        {
            if (SetProperty(ref _enabled, value))
            {
                OnPropertyChanged(nameof(AutoUpdateStateText));
                DraftChanged();
            }
        }
    }

    public string AutoUpdateStateText
        => LaneText.Get(_enabled ? "Common_On" : "Common_Off", Context.Culture);

    /// <summary>Beginning of the local maintenance window, as the field shows it.</summary>
    public string WindowStart
    {
        get => _windowStart;
        set
        {
            // Null is stored as empty, so the field never holds null and InputErrors reports it as
            // an invalid time.
            if (SetProperty(ref _windowStart, value ?? string.Empty))
            {
                DraftChanged();
            }
        }
    }

    /// <summary>
    /// End of the window.
    /// </summary>
    public string WindowEnd
    {
        get => _windowEnd;
        set
        {
            if (SetProperty(ref _windowEnd, value ?? string.Empty))
            {
                DraftChanged();
            }
        }
    }

    protected override void LoadDraft(RpSettingsV1 baseline)
    {
        // The fields are set directly, bypassing the setters, so loading the baseline does not
        // count as a draft change. Each property is then raised by hand.
        _enabled = baseline.Update.Enabled;
        _windowStart = baseline.Update.WindowStart;
        _windowEnd = baseline.Update.WindowEnd;
        OnPropertyChanged(nameof(AutoUpdateEnabled));
        OnPropertyChanged(nameof(AutoUpdateStateText));
        OnPropertyChanged(nameof(WindowStart));
        OnPropertyChanged(nameof(WindowEnd));
        // PendingDetail reads Baseline, so it has to be raised here too.
        OnPropertyChanged(nameof(PendingDetail));
    }

    protected override IReadOnlyList<string> InputErrors()
    {
        // Both times must parse. One message covers a bad value in either field.
        if (!SettingsValidator.TryParseWindowTime(_windowStart, out _) ||
            !SettingsValidator.TryParseWindowTime(_windowEnd, out _))
        {
            return [LaneText.Get("Updates_TimeInvalid", Context.Culture)];
        }

        // An equal pair is a legal result, in either direction. It is not held
        // here as one: presenting it would mean deciding, in the tray, whether
        // it is blocked or all day — the exact rule that belongs to the engine.
        return [];
    }

    protected override RpSettingsV1 BuildProposal(RpSettingsV1 baseline)
        => SettingsEdits.WithUpdateWindow(baseline, new UpdateSettingsV1
        {
            Enabled = _enabled,
            WindowStart = _windowStart,
            WindowEnd = _windowEnd,
        });

    private async Task PostponeAsync(CancellationToken cancellationToken)
    {
        // The previous result is cleared first, so an old outcome does not stand while this
        // attempt runs.
        PostponeResult = null;

        PostponeUpdateResult result;
        try
        {
            await using IServiceSession session = Context.Sessions.Open();
            result = await session.PostponeUpdateAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (IpcTimeoutException)
        {
            SetPostpone(LaneText.Timeout(Context.Culture), StatusTone.Error);
            return;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            SetPostpone(LaneText.Unreachable(Context.Culture), StatusTone.Error);
            return;
        }

        if (result.Postponed)
        {
            // The service may leave the time out. In that case the text says postponed with no
            // time.
            string text = result.PostponedUntilUtc is { } until
                ? LaneText.Format(
                    "Updates_PostponedUntil", Context.Culture,
                    LaneText.LocalTime(until, Context.Time, Context.Culture))
                : LaneText.Get("Updates_Postponed", Context.Culture);
            SetPostpone(text, StatusTone.Ok);
        }
        else
        {
            SetPostpone(
                LaneText.Reason(
                    result.RefusalCode ?? "ipc_internal_error",
                    Context.Culture),
                StatusTone.Warning);
        }
    }

    private void SetPostpone(string text, StatusTone tone)
    {
        // The tone is set before the text. When HasPostponeResult turns true, the tone already
        // matches.
        PostponeTone = tone;
        PostponeResult = text;
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only replacing the whole State matters here. Other property changes leave the pending
        // flag alone.
        if (e.PropertyName == nameof(ServiceStateSource.State))
        {
            OnPropertyChanged(nameof(IsUpdatePending));
            OnPropertyChanged(nameof(HasNoPendingUpdate));
            PostponeCommand.NotifyCanExecuteChanged();
        }
    }
}
