using System.Globalization;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// The shell of a guided dialog. It holds one client for the whole session and runs every change as a
/// proposal-then-confirm pair. The user can step back until they confirm. A subclass says what to ask and
/// what to do with each answer; it never commits a change on its own.
/// </summary>
public abstract class GuidedWizard : DialogViewModel
{
    private IAccessClient? _client;
    private ChangeProposal? _proposal;
    private InfoBarItem? _message;
    private bool _isBusy;
    private string? _detailsCode;

    protected abstract Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken);

    protected abstract Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken);

    protected GuidedWizard(ShellContext context, string titleKey)
    {
        ArgumentNullException.ThrowIfNull(context);
        Context = context;
        Culture = context.Culture;
        Title = UiStrings.Wizards.Get(titleKey, Culture);
        NextCommand = new AsyncRelayCommand(NextAsync, context.Faults,
            () => !IsBusy && Current is { CanProceed: true, Kind: not (WizardScreenKind.Summary or WizardScreenKind.Result) });
        BackCommand = new AsyncRelayCommand(BackAsync, context.Faults,
            () => !IsBusy && _history.Count > 1 && Current is { Kind: not WizardScreenKind.Result });
        CancelCommand = new AsyncRelayCommand(CancelAsync, context.Faults, () => !IsBusy);
        ConfirmCommand = new AsyncRelayCommand(ConfirmAsync, context.Faults, () => !IsBusy && Current?.Kind == WizardScreenKind.Summary && _proposal != null);
        CopyCommand = new RelayCommand(Copy, () => Current is { HasCopyText: true });
        CloseCommand = new RelayCommand(() => Close(Current?.Kind == WizardScreenKind.Result ? true : null));
        AskAdminCommand = new AsyncRelayCommand(AskAdminAsync, context.Faults, () => ShowAskAdmin);
        NextText = UiStrings.Wizards.Get("Wiz_Next", Culture);
    }

    // The screen stack, and everything a shortcut needs for the way back.
    private readonly List<WizardScreen> _history = [];
    private string _resultText = string.Empty;

    /// <summary>The lines shown on the result screen once a change has been applied.</summary>
    protected IReadOnlyList<string> ResultLines { get; set; } = [];

    protected ShellContext Context { get; }
    protected CultureInfo Culture { get; }
    public string Title { get; }
    public override bool CanDismiss => !IsBusy;

    /// <summary>The screen on top of the stack.</summary>
    public WizardScreen? Current => _history.Count == 0 ? null : _history[^1];
    internal IReadOnlyList<WizardScreen> History => _history;

    /// <summary>What the current screen said, or an error.</summary>
    public InfoBarItem? Message { get => _message; protected set { if (SetProperty(ref _message, value) && value is null) DetailsCode = null; } }

    /// <summary>The error a refusal carried, kept so the dialog knows whether to offer asking an administrator.</summary>
    public string? DetailsCode { get => _detailsCode; private set { if (SetProperty(ref _detailsCode, value)) { OnPropertyChanged(nameof(ShowAskAdmin)); AskAdminCommand.NotifyCanExecuteChanged(); } } }

    /// <summary>Set once the service refused because the user is not allowed to make the change itself -- the one
    /// case the helper screen exists for.</summary>
    public bool ShowAskAdmin => DetailsCode == "ipc_access_denied" && this is not AskAdminWizard;
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) RaiseCommands(); } }
    public bool ShowNext => Current is { Kind: not (WizardScreenKind.Summary or WizardScreenKind.Result) };
    public bool ShowConfirm => Current?.Kind == WizardScreenKind.Summary;
    public bool ShowClose => Current?.Kind == WizardScreenKind.Result;
    public string NextText { get; private set; }

    /// <summary>The proposal a wizard opened on the user's behalf, held until it is confirmed or the dialog goes
    /// away.</summary>
    internal ChangeProposal? OpenProposal => _proposal;

    public AsyncRelayCommand NextCommand { get; }
    public AsyncRelayCommand BackCommand { get; }
    public AsyncRelayCommand CancelCommand { get; }
    public AsyncRelayCommand ConfirmCommand { get; }
    public RelayCommand CopyCommand { get; }
    public RelayCommand CloseCommand { get; }
    public AsyncRelayCommand AskAdminCommand { get; }

    /// <summary>Start the wizard and show the dialog, returning true once it completed and no value when the user
    /// dismissed it.</summary>
    public async Task<bool?> RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            await StartAsync(cancellationToken).ConfigureAwait(true);
            return await Context.Dialogs.ShowAsync(this, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            await EndAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Leave a session properly: cancel an open proposal and release the client.</summary>
    internal async Task EndAsync()
    {
        // A refusal here is not something the user could act on.
        await CancelOpenProposalAsync(CancellationToken.None).ConfigureAwait(true);
        await DisposeClientAsync().ConfigureAwait(true);
    }

    // The access-denied entry point. The dialog that opened this wizard is closed before the helper opens.
    private async Task AskAdminAsync(CancellationToken cancellationToken)
    {
        await EndAsync().ConfigureAwait(true);
        Close();
        await new AskAdminWizard(Context, AskAdminActions.Access).RunAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Ask the service what to offer before the first screen is drawn.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            Message = null;
            _history.Clear();
            Push(await FirstScreenAsync(cancellationToken).ConfigureAwait(true));
        }
        catch (Exception ex) when (Fault(ex) is { } fault)
        {
            Message = fault;
            // Nothing else to ask: a wizard that could not offer its first screen is about the system state, not
            // about anything the user typed.
            Push(new WizardScreen("unavailable", WizardScreenKind.Result, UiStrings.Wizards.Get("Wiz_Unavailable_Title", Culture)) { Text = fault.Text });
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>One open client for the whole dialog, opened on first use.</summary>
    protected IAccessClient Client => _client ??= Context.AccessUi.Clients.Open();

    protected string T(string key) => UiStrings.Wizards.Get(key, Culture);
    protected string F(string key, params object[] args) => UiStrings.Wizards.Format(key, Culture, args);

    // ------------------------------------------------------------------
    // Building screens
    // ------------------------------------------------------------------

    protected WizardScreen Choice(string id, string titleKey, string text, string defaultId, params WizardOption[] options)
        => new WizardScreen(id, WizardScreenKind.Choice, T(titleKey)) { Text = text, Options = options }.WithDefault(defaultId);

    protected WizardOption Option(string id, string key)
    {
        var consequence = UiStrings.Wizards.Get(key + "_Consequence", Culture);
        return new(id, T(key), consequence != key + "_Consequence" ? consequence : null);
    }

    protected WizardScreen Info(string id, string titleKey, string text, IReadOnlyList<string>? lines = null, string? copy = null)
        => new(id, WizardScreenKind.Info, T(titleKey)) { Text = text, Lines = lines ?? [], CopyText = copy };

    protected WizardScreen Closing(string id, string titleKey, string text, IReadOnlyList<string>? lines = null, string? copy = null, string doneKey = "Wiz_Close")
        => new(id, WizardScreenKind.Info, T(titleKey)) { Text = text, Lines = lines ?? [], CopyText = copy, NextLabel = T(doneKey) };

    protected WizardScreen Accounts(string id, string titleKey, string text, IReadOnlyList<LocalAccount> accounts,
        bool multiSelect, bool groupsOnly = false, IEnumerable<string>? preselected = null, Func<LocalAccount, bool>? include = null)
    {
        var picker = new AccountPickerViewModel(accounts, multiSelect, groupsOnly, Context.AccessUi.DomainPicker, Culture, preselected, include);
        var screen = new WizardScreen(id, WizardScreenKind.Accounts, T(titleKey)) { Text = text, Picker = picker };
        picker.Changed += (_, _) => { screen.PickerChanged(); RaiseCommands(); };
        return screen;
    }

    // ------------------------------------------------------------------
    // Navigation
    // ------------------------------------------------------------------

    private async Task NextAsync(CancellationToken cancellationToken)
    {
        var screen = Current;
        if (screen is null) return;
        IsBusy = true;
        try
        {
            Message = null;
            switch (await NextAsync(screen, cancellationToken).ConfigureAwait(true))
            {
                case GuidedStep.Show step:
                    Push(step.Screen);
                    break;
                case GuidedStep.Propose step:
                    await ProposeAsync(step, cancellationToken).ConfigureAwait(true);
                    break;
                case GuidedStep.Finish:
                    await DisposeClientAsync().ConfigureAwait(true);
                    Close(true);
                    break;
                case GuidedStep.Stay stay:
                    Message = stay.Message;
                    break;
            }
        }
        catch (Exception ex) when (Fault(ex) is { } fault)
        {
            Message = fault;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Open one proposal and put the user in front of its summary.</summary>
    private async Task ProposeAsync(GuidedStep.Propose propose, CancellationToken cancellationToken)
    {
        var result = await propose.Call(Client, cancellationToken).ConfigureAwait(true);
        if (result.Proposal is not { } proposal)
        {
            var code = result.RefusalCode ?? (result.Errors is { Count: > 0 } ? result.Errors[0].Code : "ipc_internal_error");
            // Someone else's change came first, so the proposal these answers were about no longer fits:
            // start over against what the service says now.
            if (code == "access_change_conflict")
            {
                await StartAsync(cancellationToken).ConfigureAwait(true);
            }
            Message = Refusal(code);
            return;
        }

        _proposal = proposal;
        _resultText = propose.ResultText;
        Push(new WizardScreen("summary", WizardScreenKind.Summary, T("Wiz_Summary_Title")) { Text = T("Wiz_Summary_Text"), Lines = [.. proposal.Summary.Select(l => StateFormat.Text(l, Culture))] });
    }

    private async Task ConfirmAsync(CancellationToken cancellationToken)
    {
        if (_proposal is not { } proposal || Current?.Kind != WizardScreenKind.Summary) return;
        IsBusy = true;
        try
        {
            Message = null;
            // The proposal cannot run twice: once it is off the field it is confirmed from the window's point of
            // view, whatever the answer below turns out to be.
            _proposal = null;
            var result = await Client.ConfirmChangeAsync(new ConfirmChangeRequest(proposal.ChangeId, proposal.SummaryHash), cancellationToken).ConfigureAwait(true);
            if (result.SettingsVersion is null)
            {
                Message = Refusal(result.RefusalCode ?? "ipc_internal_error");
                return;
            }
            await OnAppliedAsync(cancellationToken).ConfigureAwait(true);
            Push(new WizardScreen("result", WizardScreenKind.Result, T("Wiz_Result_Title")) { Text = _resultText, Lines = ResultLines });
        }
        catch (Exception ex) when (Fault(ex) is { } fault)
        {
            Message = fault;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Run once per applied wizard, before the result screen, for whatever has to follow a change
    /// besides the change itself. Defaults to nothing.</summary>
    protected virtual Task OnAppliedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task BackAsync(CancellationToken cancellationToken)
    {
        if (_history.Count <= 1) return;
        IsBusy = true;
        try
        {
            // Leaving the summary drops the proposal it showed.
            if (Current?.Kind == WizardScreenKind.Summary) await CancelOpenProposalAsync(cancellationToken).ConfigureAwait(true);
            _history.RemoveAt(_history.Count - 1);
            Message = null;
            OnScreenChanged();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CancelAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            await CancelOpenProposalAsync(cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            await DisposeClientAsync().ConfigureAwait(true);
            Close();
        }
    }

    private async Task CancelOpenProposalAsync(CancellationToken cancellationToken)
    {
        if (_proposal is not { } proposal) return;
        _proposal = null;
        try
        {
            await Client.CancelChangeAsync(new CancelChangeRequest(proposal.ChangeId), cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ChangeConfirmation.FaultKind(ex) is not null || ex is IpcRefusedException)
        {
            // Cancellation is a courtesy, not something a user should be told about.
        }
    }

    private async Task DisposeClientAsync()
    {
        if (_client is not { } client) return;
        _client = null;
        await client.DisposeAsync().ConfigureAwait(true);
    }

    private void Copy()
    {
        if (Current?.CopyText is not { } text) return;
        Message = Context.AccessUi.Clipboard.SetText(text)
            ? new InfoBarItem(StatusTone.Ok, T("Wiz_Copied"))
            : new InfoBarItem(StatusTone.Warning, T("Wiz_CopyFailed"));
    }

    protected void Push(WizardScreen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        _history.Add(screen);
        OnScreenChanged();
    }

    private void OnScreenChanged()
    {
        NextText = Current?.NextLabel ?? T("Wiz_Next");
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(NextText));
        OnPropertyChanged(nameof(ShowNext));
        OnPropertyChanged(nameof(ShowConfirm));
        OnPropertyChanged(nameof(ShowClose));
        RaiseCommands();
    }

    private void RaiseCommands()
    {
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
    }

    // ------------------------------------------------------------------

    protected InfoBarItem Refusal(string code)
    {
        var text = StateFormat.Reason(code, Culture);
        if (code == "ipc_access_denied") text += " " + T("Wiz_AskAdminHint");
        DetailsCode = code;
        return new InfoBarItem(StatusTone.Error, T("Wiz_Refused_Title"), text);
    }

    private InfoBarItem? Fault(Exception ex) => ex switch
    {
        IpcRefusedException refused => Refusal(refused.Error.Code),
        IpcTimeoutException => new InfoBarItem(StatusTone.Error, T("Wiz_Refused_Title"), StateFormat.Reason("ipc_timeout", Culture)),
        IOException or TimeoutException => new InfoBarItem(StatusTone.Error, T("Wiz_Unreachable_Title"), T("Wiz_Unreachable_Text")),
        // Anything else is a bug rather than something the user did wrong.
        _ => null,
    };
}
