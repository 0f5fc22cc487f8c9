using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core.Routing;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Overview;
using Lanmedor.Tray.Core.Wizard;
using TraySettings = Lanmedor.Contracts.Settings.RpSettingsV1;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>
/// The user-facing Add-company wizard: key test → branch discovery → inbound-branch agenda
/// naming → confirmation. The key is validated as a key (whatever tenant it belongs to);
/// refusal codes resolve through the string tables; Apply runs only when the confirmed summary
/// hash is still the one that was shown.
/// </summary>
public sealed class AddCompanyDialogViewModel : DialogViewModel
{
    private readonly ShellContext _context;
    private readonly IServiceSession _session;
    private readonly TraySettings _current;
    private readonly System.Globalization.CultureInfo _culture;

    private CompanyWizard? _wizard;
    private AddCompanyStep _step;

    private InfoBarItem? _keyResult;
    private InfoBarItem? _stepError;
    private InfoBarItem? _discoveryMessage;
    private string _defaultParticipant;
    private RoutingTargetOption? _routingTarget;
    private bool _isBusy;
    private string _foundIntro = string.Empty;
    private string _participantId = string.Empty;

    public AddCompanyDialogViewModel(ShellContext context, IServiceSession session, TraySettings current)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(current);
        _context = context;
        _session = session;
        _current = current;
        _culture = context.Culture;

        Title = UiStrings.Setup.Get("Add_Title", _culture);
        InstallationNotice = StateFormat.Text(CompanyWizard.InstallationNotice, _culture);
        var portal = current.Server.PortalUrl is { Length: > 0 } p && Uri.TryCreate(p, UriKind.Absolute, out var u)
            ? u.Host
            : UiStrings.Setup.Get("Add_PortalFallback_Invariant", _culture);
        HelpLines =
        [
            UiStrings.Setup.Format("Add_Help1", _culture, portal),
            UiStrings.Setup.Get("Add_Help2", _culture),
            UiStrings.Setup.Get("Add_Help3", _culture),
            UiStrings.Setup.Get("Add_Help4", _culture),
            UiStrings.Setup.Get("Add_Help5", _culture)
        ];

        NextCommand = new AsyncRelayCommand(cancellationToken => NextAsync(cancellationToken),
            context.Faults, canExecute: () => !IsBusy && CanAdvance);
        BackCommand = new RelayCommand(Back, canExecute: () => !IsBusy && Step != AddCompanyStep.Key);
        CancelCommand = new RelayCommand(() => Close(null), canExecute: () => !IsBusy);
        RescanCommand = new AsyncRelayCommand(cancellationToken => DiscoverAsync(cancellationToken),
            context.Faults, canExecute: () => !IsBusy && KeyTested);
        SetFolderCommand = new AsyncRelayCommand(cancellationToken => SetFolderAsync(cancellationToken),
            context.Faults, canExecute: () => !IsBusy);
        RootNotice = SetupChecklist.HasRoot(current)
            ? null
            : new InfoBarItem(StatusTone.Warning,
                UiStrings.Setup.Get("Add_NoRootTitle", _culture),
                UiStrings.Setup.Get("Add_NoRootText", _culture));
    }

    /// <summary>
    /// Raised when the view should clear the typed key.
    /// </summary>
    public event EventHandler? ClearKeyRequested;

    /// <summary>The agenda rows found for the tested company.</summary>
    public ObservableCollection<AgendaRowViewModel> Agendas { get; } = new ObservableCollection<AgendaRowViewModel>();

    // ---------------------------------------------------------------- identity

    /// <summary>Resolved dialog caption.</summary>
    public string Title { get; }

    /// <summary>Verbatim installation notice.</summary>
    public string InstallationNotice { get; }

    /// <summary>What leaves this device at this point, in order.</summary>
    public IReadOnlyList<string> HelpLines { get; }

    /// <summary>The current step.</summary>
    public AddCompanyStep Step
    {
        get => _step;
        private set
        {
            if (SetProperty(ref _step, value))
            {
                RaiseStep();
            }
        }
    }

    /// <summary>The route rail — every step, with the current and passed ones marked.</summary>
    public IReadOnlyList<WizardStepItem> Steps =>
    [
        .. Enum.GetValues<AddCompanyStep>().Select(s => new WizardStepItem(
            UiStrings.Setup.Get("Add_Step_" + s, _culture), s <= Step, s == Step))
    ];

    public bool IsKeyStep => Step == AddCompanyStep.Key;
    public bool IsFoundStep => Step == AddCompanyStep.Found;
    public bool IsConfirmStep => Step == AddCompanyStep.Confirm;

    /// <summary>The Next caption, or the finish caption on the last page.</summary>
    public string NextLabel => UiStrings.Setup.Get(
        Step == AddCompanyStep.Confirm ? "Add_Finish" : "Wizard_Next", _culture);

    /// <summary>True while a wizard/IPC call is in flight. Cancel survives a busy dialog.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanDismiss));
                OnPropertyChanged(nameof(NextBlockedReason));
                RaiseCommands();
            }
        }
    }

    public override bool CanDismiss => !IsBusy;

    /// <summary>The "no parent configured" notice, or <c>null</c> when one is set.</summary>
    public InfoBarItem? RootNotice { get; }

    /// <summary>Closes the wizard to point the parent at a folder.</summary>
    public AsyncRelayCommand SetFolderCommand { get; }

    // -------------------------------------------------------------- path 1 key

    public InfoBarItem? KeyResult
    {
        get => _keyResult;
        private set => SetProperty(ref _keyResult, value);
    }

    /// <summary>A refusal from the later steps (empty found agenda, room races).</summary>
    public InfoBarItem? StepError
    {
        get => _stepError;
        private set => SetProperty(ref _stepError, value);
    }

    /// <summary>True when the typed key has been validated.</summary>
    public bool KeyTested => _wizard?.Step == WizardStep.Modules;

    /// <summary>The resolved company code (display only), after TestKeyAsync.</summary>
    public string? CompanyId => KeyTested ? _wizard?.CompanyId : null;

    /// <summary>The key's mode, after TestKeyAsync.</summary>
    public CompanyMode? KeyMode => KeyTested ? _wizard?.SelectedMode : null;

    /// <summary>The key's expiry, after TestKeyAsync (null = unknown).</summary>
    public DateTimeOffset? ExpiresAtUtc => KeyTested ? _wizard?.PrefilledExpiresAtUtc : null;

    /// <summary>The intro line above the found agendas, after discovery.</summary>
    public string FoundIntro
    {
        get => _foundIntro;
        private set => SetProperty(ref _foundIntro, value);
    }

    /// <summary>An incomplete-parent notice under the found agenda, when it applies.</summary>
    public InfoBarItem? DiscoveryMessage
    {
        get => _discoveryMessage;
        private set => SetProperty(ref _discoveryMessage, value);
    }

    /// <summary>Re-reads the parent for a new folder without leaving the step.</summary>
    public AsyncRelayCommand RescanCommand { get; }

    /// <summary>"Company code:" + the resolved code.</summary>
    public string CompanyCodeLine =>
        UiStrings.Setup.Format("Tech_CompanyCode", _culture,
            CompanyId ?? StateFormat.Dash(_culture));

    /// <summary>The outbound folders found under the configured parent folder, after discovery.</summary>
    public string FoldersLine
    {
        get
        {
            var modules = Agendas.Where(a => a.IsFound)
                .Select(a => string.Join('\\', "OUTBOUND", a.Module.ToString(), CompanyId))
                .ToList();
            return UiStrings.Setup.Format("Tech_Folders", _culture,
                modules.Count == 0 ? StateFormat.Dash(_culture) : string.Join(", ", modules));
        }
    }

    // -------------------------------------------------------- path 2 participant

    /// <summary>The inbound lane's participant id for the new company.</summary>
    public string ParticipantId
    {
        get => _participantId;
        set => SetProperty(ref _participantId, value ?? string.Empty);
    }

    /// <summary>The selectable acceptor targets — a line per inbound agenda, plus no acceptor.</summary>
    public IReadOnlyList<RoutingTargetOption> RoutingOptions
    {
        get
        {
            List<RoutingTargetOption> options = [.. Agendas.Where(a => a.IsSelected && a.IsInbound)
                .Select(a => new RoutingTargetOption(a.Module, a.Name))];
            options.Add(new RoutingTargetOption(null, UiStrings.Setup.Get("Routing_None", _culture)));
            return options;
        }
    }

    /// <summary>The inbound agenda that accepts (or none).</summary>
    public RoutingTargetOption? RoutingTarget
    {
        get => _routingTarget;
        set
        {
            if (SetProperty(ref _routingTarget, value))
            {
                OnPropertyChanged(nameof(RoutingLine));
                OnPropertyChanged(nameof(RoutingNotice));
            }
        }
    }

    /// <summary>The routing line for the chosen acceptor, or the no-acceptor line.</summary>
    public string RoutingLine => RoutingTarget is { Module: { } module }
        ? UiStrings.Setup.Format("Tech_Routing", _culture, ParticipantId, AgendaNames.Name(module, _culture))
        : UiStrings.Setup.Get("Routing_NoneLine", _culture);

    /// <summary>The warning line when the selection leaves the line without an acceptor, else null.</summary>
    public InfoBarItem? RoutingNotice =>
        KeyTested && _defaultParticipant is null
        && RoutingTarget?.Module is null
        && Agendas.Any(a => a.IsSelected && a.IsInbound)
            ? new InfoBarItem(StatusTone.Warning,
                UiStrings.Setup.Get("Add_NoParticipantTitle", _culture),
                UiStrings.Setup.Get("Add_NoParticipantText", _culture))
            : null;

    // ------------------------------------------------------------ navigation

    public AsyncRelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Why advancing is blocked on the agenda page, null otherwise (disabled-control help).</summary>
    public string? NextBlockedReason => Step == AddCompanyStep.Found && !IsBusy && !Agendas.Any(a => a.IsSelected)
        ? UiStrings.Setup.Get("Add_NextNeedsAgenda", _culture)
        : null;

    /// <summary>The confirmation page's rows, empty on the other pages.</summary>
    public IReadOnlyList<ReviewRow> Review => Step == AddCompanyStep.Confirm ? BuildReview() : [];

    // ------------------------------------------------------------ path 1 flow

    /// <summary>
    /// Validates the key as a key (mode probe included); refusals resolve through the string tables.
    /// The key is passed in by the edit site — no settings property carries it.
    /// </summary>
    public async Task TestKeyAsync(string key)
    {
        if (IsBusy)
        {
            return;
        }

        StepError = null;
        DropTestedKey();
        if (string.IsNullOrEmpty(key))
        {
            KeyResult = new InfoBarItem(StatusTone.Error, StateFormat.Reason("key_empty", _culture), null);
            return;
        }

        IsBusy = true;
        try
        {
            var wizard = CompanyWizard.ForNewCompany(_session, _session);
            bool accepted = await wizard.TestKeyAsync(key, CompanyMode.Live, _context.Faults.Lifetime).ConfigureAwait(true);
            if (!accepted && string.Equals(wizard.RefusalCode, "key_mode_mismatch", StringComparison.Ordinal))
            {
                // A key the live lane refuses as a mode mismatch may be a sandbox key: probe the
                // test lane and adopt it — identity, lanes and export path follow the proven mode.
                wizard = CompanyWizard.ForNewCompany(_session, _session);
                accepted = await wizard.TestKeyAsync(key, CompanyMode.Sandbox, _context.Faults.Lifetime).ConfigureAwait(true);
            }

            if (!accepted)
            {
                KeyResult = new InfoBarItem(StatusTone.Error,
                    UiStrings.Setup.Get("Add_KeyInvalid", _culture), RefusalText(wizard));
                return;
            }

            if (AlreadyAdded(wizard.CompanyId))
            {
                KeyResult = new InfoBarItem(StatusTone.Error,
                    UiStrings.Setup.Get("Add_KeyInvalid", _culture),
                    StateFormat.Reason("wizard_dic_already_added", _culture));
                return;
            }

            _wizard = wizard;
            _defaultParticipant = ParticipantDefault.Choose(wizard.Identity?.ParticipantIds, wizard.CompanyId);
            ParticipantId = _defaultParticipant ?? string.Empty;
            KeyResult = KeyOkResult(wizard);
        }
        catch (Exception ex) when (StateFormat.Fault(ex, _culture) is { } reason)
        {
            KeyResult = new InfoBarItem(StatusTone.Error,
                UiStrings.Setup.Get("Add_KeyInvalid", _culture), reason);
        }
        catch (OperationCanceledException) when (_context.Faults.Lifetime.IsCancellationRequested)
        {
            // The dialog's lifetime ended mid-call.
        }
        catch (Exception ex)
        {
            _context.Faults.Report(ex);
        }
        finally
        {
            IsBusy = false;
            RaiseKeyState();
        }
    }

    /// <summary>The key expression changed: any tested key is stale and must be re-validated.</summary>
    public void KeyEdited()
    {
        if (IsBusy || _wizard is null)
        {
            return;
        }

        DropTestedKey();
        KeyResult = null;
    }

    private bool AlreadyAdded(string dic) =>
        _current.Companies.Any(c =>
            string.Equals(c.CompanyId, dic, StringComparison.Ordinal)
            || c.Branches.Any(b => string.Equals(b.Dic, dic, StringComparison.Ordinal)));

    private InfoBarItem KeyOkResult(CompanyWizard wizard)
    {
        var zone = _context.Time.LocalTimeZone;
        string tenantName = wizard.Identity?.TenantName is { Length: > 0 } name
            ? name
            : StateFormat.Dash(_culture);
        List<string> lines =
        [
            UiStrings.Setup.Format("Add_KeyCompany", _culture, tenantName, wizard.CompanyId),
            UiStrings.Setup.Get(wizard.SelectedMode == CompanyMode.Sandbox
                ? "Add_KeySandbox" : "Add_KeyLive", _culture)
                + " · "
                + (wizard.PrefilledExpiresAtUtc is { } at
                    ? UiStrings.Setup.Format("Add_ValidUntil", _culture,
                        StateFormat.Date(at, zone, _culture))
                    : UiStrings.Setup.Get("Add_ExpiryUnknown", _culture))
        ];
        lines.AddRange(wizard.LaneWarnings.Select(LaneWarningText));
        return new InfoBarItem(
            wizard.LaneWarnings.Count > 0 ? StatusTone.Warning : StatusTone.Ok,
            UiStrings.Setup.Get("Add_KeyValid", _culture),
            string.Join(Environment.NewLine, lines));
    }

    private string RefusalText(CompanyWizard wizard)
    {
        if (string.Equals(wizard.RefusalCode, "wizard_identity_dic_missing", StringComparison.Ordinal))
        {
            var tenant = wizard.TenantWithoutDic is { Length: > 0 } name ? name : StateFormat.Dash(_culture);
            List<string> lines =
            [
                string.Format(_culture,
                    UiStrings.Tray.Get("wizard_identity_dic_missing", _culture), tenant)
            ];
            lines.AddRange(wizard.LaneWarnings.Select(LaneWarningText));
            return string.Join(Environment.NewLine, lines);
        }

        return StateFormat.Reason(wizard.RefusalCode ?? "key_invalid", _culture);
    }

    private string LaneWarningText(string code) => StateFormat.Reason(code, _culture);

    // --------------------------------------------------------- navigation core

    private bool CanAdvance => Step switch
    {
        AddCompanyStep.Key => KeyTested,
        AddCompanyStep.Found => Agendas.Any(a => a.IsSelected),
        _ => true
    };

    private void Back()
    {
        StepError = null;
        if (Step > AddCompanyStep.Key)
        {
            Step = Step - 1;
        }
    }

    private async Task NextAsync(CancellationToken cancellationToken)
    {
        StepError = null;
        switch (Step)
        {
            case AddCompanyStep.Key:
                if (KeyTested)
                {
                    // Discovery never blocks advancing; a parent that can't be read shows its
                    // notice on the next page instead.
                    await DiscoverAsync(cancellationToken).ConfigureAwait(true);
                    Step = AddCompanyStep.Found;
                }

                break;
            case AddCompanyStep.Found:
                if (!Refuse(FoundRefusal()))
                {
                    Step = AddCompanyStep.Confirm;
                }

                break;
            default:
                await FinishAsync(cancellationToken).ConfigureAwait(true);
                break;
        }
    }

    private async Task DiscoverAsync(CancellationToken cancellationToken)
    {
        if (CompanyId is not { } dic)
        {
            return;
        }

        IsBusy = true;
        DiscoveryMessage = null;
        DiscoverBranchesResult found;
        try
        {
            found = await _session.DiscoverBranchesAsync(new DiscoverBranchesRequest(dic, null), cancellationToken)
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (StateFormat.Fault(ex, _culture) is { } reason)
        {
            // One user initiative → one reaction: a transport loss must not also raise the fault.
            found = new DiscoverBranchesResult(true, true, []);
            DiscoveryMessage = new InfoBarItem(StatusTone.Warning,
                UiStrings.Setup.Get("Found_Failed", _culture), reason);
        }
        catch (IpcRefusedException refusal)
        {
            found = new DiscoverBranchesResult(true, true, []);
            DiscoveryMessage = new InfoBarItem(StatusTone.Warning,
                UiStrings.Setup.Get("Found_Failed", _culture),
                StateFormat.Reason(refusal.Error.Code, _culture));
        }
        finally
        {
            IsBusy = false;
        }

        SetAgendas(found);
        DiscoveryMessage ??= !found.RootConfigured
            ? new InfoBarItem(StatusTone.Warning,
                UiStrings.Setup.Get("Found_NoRoot", _culture), null)
            : !found.RootAccessible
                ? new InfoBarItem(StatusTone.Warning,
                    UiStrings.Setup.Get("Found_RootInaccessible", _culture), null)
                : null;
        FoundIntro = found.Branches.Count > 0
            ? UiStrings.Setup.Format("Found_Intro", _culture,
                _current.Root ?? StateFormat.Dash(_culture), dic)
            : DiscoveryMessage is null ? UiStrings.Setup.Get("Found_NoExport", _culture) : string.Empty;
    }

    /// <summary>Rebuilds the agenda rows from a discovery result, found modules first.</summary>
    internal void SetAgendas(DiscoverBranchesResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var found = result.Branches
            .GroupBy(b => b.Module)
            .ToDictionary(g => g.Key, g => g.First());
        Agendas.Clear();
        foreach (var module in Enum.GetValues<ModuleId>()
            .OrderBy(m => found.ContainsKey(m) ? 0 : 1))
        {
            Agendas.Add(new AgendaRowViewModel(module, found.GetValueOrDefault(module), _culture, OnAgendasChanged));
        }

        OnAgendasChanged();
    }

    private void OnAgendasChanged()
    {
        // Keep the acceptor on its existing line; fall back per the seeded rule when that line
        // is gone, or to "No acceptor" on the line-less default.
        var options = RoutingOptions;
        if (RoutingTarget?.Module is { } module && options.Any(o => o.Module == module))
        {
            RoutingTarget = options.First(o => o.Module == module);
        }
        else
        {
            RoutingTarget = _defaultParticipant is null ? options[^1] : options[0];
        }

        OnPropertyChanged(nameof(RoutingOptions));
        OnPropertyChanged(nameof(RoutingLine));
        OnPropertyChanged(nameof(FoldersLine));
        OnPropertyChanged(nameof(CompanyCodeLine));
        OnPropertyChanged(nameof(RoutingNotice));
        OnPropertyChanged(nameof(NextBlockedReason));
        RaiseCommands();
    }

    private string? FoundRefusal()
    {
        if (!Agendas.Any(a => a.IsSelected))
        {
            return "company_no_branches";
        }

        if (RoutingTarget?.Module is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(ParticipantId))
        {
            return "routing_participant_invalid";
        }

        return IdentityRule.Validate(_wizard?.Identity, CompanyId ?? string.Empty, [ParticipantId])
               ?? (_current.Routing.Any(r => string.Equals(r.ParticipantId, ParticipantId, StringComparison.Ordinal))
                   ? "routing_participant_duplicate"
                   : null);
    }

    /// <summary>Refuses `code` on the step that produced it; returns true when refused.</summary>
    private bool Refuse(string? code)
    {
        if (code is null)
        {
            return false;
        }

        StepError = new InfoBarItem(StatusTone.Error, StateFormat.Reason(code, _culture), null);
        return true;
    }

    // ------------------------------------------------------- path 1 / path 2

    /// <summary>
    /// Proposes the new subtree, shows the exact summary, and applies — only while the hash
    /// computed here is the one on screen. A refusal resets to path 1: cancelled wizards cannot
    /// be reused and every page's answers came from the just-refused key.
    /// </summary>
    private async Task FinishAsync(CancellationToken cancellationToken)
    {
        if (_wizard is not { } wizard || CompanyId is not { } dic)
        {
            ResetToKey(UiStrings.Setup.Get("Add_KeyRetest", _culture));
            return;
        }

        IsBusy = true;
        try
        {
            var document = (await _session.GetSettingsAsync(cancellationToken).ConfigureAwait(true)).Settings;

            List<BranchSettingsV1> modules = [.. Agendas.Where(a => a.IsSelected)
                .Select(a => new BranchSettingsV1 { Module = a.Module, Dic = dic })];
            RoutingSelection[] routing = RoutingTarget?.Module is { } module
                ? [new RoutingSelection(ParticipantId, module, dic)]
                : [];
            if (!wizard.SetModules(modules) || !wizard.SetRouting(routing, dic)
                || !wizard.SetExpiry(wizard.PrefilledExpiresAtUtc)
                || !wizard.ConfirmMode(wizard.SelectedMode))
            {
                ResetToKey(StateFormat.Reason(wizard.RefusalCode, _culture));
                return;
            }

            bool proposed = await wizard.ProposeAsync(document, cancellationToken).ConfigureAwait(true);
            ClearKeyRequested?.Invoke(this, EventArgs.Empty);
            if (!proposed || wizard.SummaryHash is not { } hash)
            {
                ResetToKey(StateFormat.Reason(wizard.RefusalCode, _culture));
                return;
            }

            IsBusy = false;
            ConfirmChangeDialogViewModel confirm = new(wizard.Summary, hash, _culture, null, null);
            bool? confirmed = await _context.Dialogs.ShowAsync(confirm, cancellationToken).ConfigureAwait(true);
            IsBusy = true;
            if (confirmed != true || !ChangeConfirmation.MatchesShown(wizard.SummaryHash, confirm))
            {
                await wizard.CancelAsync(cancellationToken).ConfigureAwait(true);
                Close(null);
                return;
            }

            if (await wizard.ConfirmAsync(cancellationToken).ConfigureAwait(true))
            {
                IsBusy = false;
                Close(true);
            }
            else
            {
                ResetToKey(StateFormat.Reason(wizard.RefusalCode, _culture));
            }
        }
        catch (Exception ex) when (StateFormat.Fault(ex, _culture) is { } reason)
        {
            ResetToKey(reason);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ResetToKey(string reason)
    {
        // The draft died with the wizard — its proposal, selections and held key are stale.
        DropTestedKey();
        ClearKeyRequested?.Invoke(this, EventArgs.Empty);
        KeyResult = null;
        Step = AddCompanyStep.Key;
        StepError = new InfoBarItem(StatusTone.Error, reason,
            UiStrings.Setup.Get("Add_KeyRetest", _culture));
    }

    private void DropTestedKey()
    {
        _wizard = null;
        Agendas.Clear();
        DiscoveryMessage = null;
        FoundIntro = string.Empty;
        ParticipantId = string.Empty;
        _defaultParticipant = null;
        RoutingTarget = null;
        RaiseKeyState();
    }

    private List<ReviewRow> BuildReview()
    {
        var dash = StateFormat.Dash(_culture);
        var tenantName = _wizard?.Identity?.TenantName is { Length: > 0 } name ? name : dash;
        var modules = string.Join(", ", Agendas.Where(a => a.IsSelected).Select(a => a.Name));
        var expires = ExpiresAtUtc is { } at
            ? StateFormat.Date(at, _context.Time.LocalTimeZone, _culture)
            : UiStrings.Setup.Get("Add_ExpiryUnknown", _culture);
        var inbound = RoutingTarget?.Module is { } module
            ? AgendaNames.Name(module, _culture) : UiStrings.Setup.Get("Routing_None", _culture);
        return
        [
            new ReviewRow(UiStrings.Setup.Get("Review_Company", _culture),
                UiStrings.Setup.Format("Review_CompanyValue_Invariant",
                    _culture, tenantName, CompanyId ?? dash)),
            new ReviewRow(UiStrings.Setup.Get("Review_Mode", _culture),
                UiStrings.Setup.Get(
                    KeyMode == CompanyMode.Sandbox ? "Review_ModeSandbox" : "Review_ModeLive",
                    _culture)),
            new ReviewRow(UiStrings.Setup.Get("Review_Agendas", _culture),
                modules.Length == 0 ? dash : modules),
            new ReviewRow(UiStrings.Setup.Get("Review_Inbound", _culture), inbound),
            new ReviewRow(UiStrings.Setup.Get("Review_KeyValidUntil", _culture), expires)
        ];
    }

    // ------------------------------------------------------------- cosmetics

    private void RaiseStep()
    {
        OnPropertyChanged(nameof(Steps));
        OnPropertyChanged(nameof(IsKeyStep));
        OnPropertyChanged(nameof(IsFoundStep));
        OnPropertyChanged(nameof(IsConfirmStep));
        OnPropertyChanged(nameof(NextLabel));
        OnPropertyChanged(nameof(Review));
        OnPropertyChanged(nameof(RoutingNotice));
        OnPropertyChanged(nameof(NextBlockedReason));
        RaiseCommands();
    }

    private void RaiseKeyState()
    {
        OnPropertyChanged(nameof(KeyTested));
        OnPropertyChanged(nameof(CompanyId));
        OnPropertyChanged(nameof(KeyMode));
        OnPropertyChanged(nameof(ExpiresAtUtc));
        OnPropertyChanged(nameof(CompanyCodeLine));
        RaiseCommands();
    }

    private void RaiseCommands()
    {
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        RescanCommand.NotifyCanExecuteChanged();
        SetFolderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Closes the wizard so the setup wizard can open at its parent-folder step instead.
    /// </summary>
    private async Task SetFolderAsync(CancellationToken cancellationToken)
    {
        Close(null);
        await _context.Setup.OpenAsync(SetupWizardStart.Folder, cancellationToken).ConfigureAwait(true);
    }
}
