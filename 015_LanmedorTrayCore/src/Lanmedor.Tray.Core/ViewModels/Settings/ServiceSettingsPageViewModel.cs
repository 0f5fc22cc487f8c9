using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Settings;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.ViewModels.Settings;

/// <summary>
/// A settings lane's page. It holds a draft of one settings part and turns it into a
/// proposal; saving goes through the service, which is the only thing that writes. The
/// shell's save bar drives <see cref="SaveAsync"/> and <see cref="DiscardAsync"/>, so
/// Save and Discard are always here even when they do nothing.
/// </summary>
public abstract class ServiceSettingsPageViewModel : PageViewModel
{
    private readonly IConfirmChangeDialog _confirm;
    private RpSettingsV1? _baseline;
    private IReadOnlyList<string> _errors = [];
    private string? _notice;
    private StatusTone _noticeTone;
    private bool _loadingDraft;

    protected ServiceSettingsPageViewModel(PageId id, ShellContext context, IConfirmChangeDialog confirm)
        : base(id, context)
    {
        // Without a dialog passed in, one is picked from the shell context.
        _confirm = confirm ?? ConfirmChangeDialogs.For(context);
    }

    public override bool SupportsSaveBar => true;

    /// <summary>The settings the service holds right now; the proposal never edits it.</summary>
    public RpSettingsV1? Baseline
    {
        get => _baseline;
        private set
        {
            if (SetProperty(ref _baseline, value))
            {
                OnPropertyChanged(nameof(IsLoaded));
            }
        }
    }

    /// <summary>Whether the current settings have been read from the service.</summary>
    public bool IsLoaded => _baseline is not null;

    /// <summary>The readable reasons a proposal was refused, or the form's own problems.</summary>
    public IReadOnlyList<string> Errors
    {
        get => _errors;
        protected set
        {
            if (SetProperty(ref _errors, value))
            {
                OnPropertyChanged(nameof(HasErrors));
            }
        }
    }

    /// <summary>Whether there is anything to show under the lane.</summary>
    public bool HasErrors => _errors.Count > 0;

    public string? Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value))
            {
                OnPropertyChanged(nameof(HasNotice));
            }
        }
    }

    public bool HasNotice => _notice is not null;

    public StatusTone NoticeTone
    {
        get => _noticeTone;
        private set => SetProperty(ref _noticeTone, value);
    }

    /// <summary>The form's own problems (a missing path, a bad number) as readable lines.</summary>
    protected abstract IReadOnlyList<string> InputErrors();

    /// <summary>Fill the draft form from the service's settings.</summary>
    protected abstract void LoadDraft(RpSettingsV1 baseline);

    /// <summary>The settings to send: the baseline with the draft applied.</summary>
    protected abstract RpSettingsV1 BuildProposal(RpSettingsV1 baseline);

    public override async Task OnNavigatedToAsync(CancellationToken cancellationToken)
    {
        // A draft with unsaved changes survives leaving and returning. Only a clean page is
        // refreshed from the service.
        if (!HasUnsavedChanges)
        {
            await ReloadAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    public override async Task SaveAsync(CancellationToken cancellationToken)
    {
        var baseline = Baseline;
        if (baseline is null)
        {
            // Nothing has been loaded, so there is no baseline to build on and Save does nothing.
            return;
        }

        Notice = null;

        // Checks run cheapest first: form problems, then the local rules, and only then the
        // service. Each failing stage stops the save and replaces Errors.
        var inputErrors = InputErrors();
        if (inputErrors.Count > 0)
        {
            Errors = inputErrors;
            return;
        }

        var proposed = BuildProposal(baseline);
        // Only errors the baseline lacked block the save, so a problem already in the service's
        // settings does not stop an unrelated edit.
        var local = SettingsCheck.NewErrors(baseline, proposed);
        if (local.Count > 0)
        {
            Errors = Labels(null, local);
            return;
        }

        Errors = [];

        var outcome = await ServiceChange.ProposeAndConfirmAsync(
            Context.Sessions, _confirm, proposed, baseline, cancellationToken).ConfigureAwait(true);

        switch (outcome.Kind)
        {
            case SaveOutcomeKind.Applied:
                // Reload so the baseline and draft match what the service now holds, leaving
                // nothing unsaved.
                await ReloadAsync(cancellationToken).ConfigureAwait(true);
                SetNotice("Save_Applied", StatusTone.Ok);
                // ReloadAsync falls back to the shared state's settings when the service can't be
                // read, so that state is refreshed as well.
                await Context.State.RefreshAsync(cancellationToken).ConfigureAwait(true);
                break;
            case SaveOutcomeKind.Cancelled:
                SetNotice("Save_Cancelled", StatusTone.Neutral);
                break;
            case SaveOutcomeKind.Unreachable:
                // With a code such as ipc_timeout its reason is shown. Otherwise the generic
                // unreachable line is shown.
                Errors = [outcome.Code is null ? LaneText.Unreachable(Context.Culture) : LaneText.Reason(outcome.Code, Context.Culture)];
                break;
            default:
                // Refused and any other kind: the refusal code's reason first, then each error's
                // reason.
                Errors = Labels(outcome.Code, outcome.Errors);
                break;
        }
    }

    public override async Task DiscardAsync(CancellationToken cancellationToken)
    {
        Errors = [];
        Notice = null;
        await ReloadAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Called by a lane when its draft changes; recomputes whether Save has work to do.</summary>
    protected void DraftChanged()
    {
        // Filling the draft during ReloadAsync raises changes too. They are ignored so loading
        // never marks the page unsaved.
        if (_loadingDraft || Baseline is not { } baseline)
        {
            return;
        }

        Notice = null;
        // Input errors count as unsaved work, so a bad entry is never treated as matching the
        // baseline.
        HasUnsavedChanges = InputErrors().Count > 0
            || SettingsCheck.Differs(BuildProposal(baseline), baseline);
    }

    /// <summary>Reload the draft from the service (falling back to the snapshot).</summary>
    protected async Task ReloadAsync(CancellationToken cancellationToken)
    {
        RpSettingsV1? fresh = null;

        // A failed read does not stop the reload. The error is shown and the draft falls back to
        // the last baseline or the shared snapshot.
        try
        {
            await using var session = Context.Sessions.Open();
            fresh = (await session.GetSettingsAsync(cancellationToken).ConfigureAwait(true)).Settings;
        }
        catch (IpcTimeoutException)
        {
            Errors = [LaneText.Timeout(Context.Culture)];
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
            Errors = [LaneText.Unreachable(Context.Culture)];
        }

        // Fallback order: the service, then the current baseline, then the shared state. With
        // none, the page stays unloaded.
        fresh ??= Baseline ?? Context.State.Settings;
        if (fresh is null)
        {
            return;
        }

        // The flag is cleared in finally so a throwing LoadDraft can't leave DraftChanged ignored
        // for good.
        _loadingDraft = true;
        try
        {
            Baseline = fresh;
            LoadDraft(fresh);
        }
        finally
        {
            _loadingDraft = false;
        }

        // The draft now matches the baseline.
        HasUnsavedChanges = false;
    }

    private void SetNotice(string key, StatusTone tone)
    {
        NoticeTone = tone;
        Notice = LaneText.Get(key, Context.Culture);
    }

    private List<string> Labels(string? code, IReadOnlyList<SettingsError> errors)
    {
        var labels = new List<string>();
        if (code is not null)
        {
            labels.Add(LaneText.Reason(code, Context.Culture));
        }

        foreach (var error in errors)
        {
            var label = LaneText.Reason(error.Code, Context.Culture);
            // Errors whose text repeats the refusal's, or each other's, are listed once.
            if (!labels.Contains(label, StringComparer.Ordinal))
            {
                labels.Add(label);
            }
        }

        return labels;
    }
}
