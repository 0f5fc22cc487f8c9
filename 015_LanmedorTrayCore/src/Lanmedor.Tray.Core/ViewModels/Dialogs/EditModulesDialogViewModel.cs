/*
 * Loads one company's branches into a modules editor and that company's routing rules into a
 * routing editor, then on save checks both, merges the edits into the full settings and sends them
 * through ChangeConfirmation. While that call runs, IsBusy disables Save and Cancel and blocks
 * dismissal. An applied change closes the dialog with true; a cancelled or failed one stays open
 * and shows a message.
 */
using System.Globalization;
using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>
/// Edits one company's modules (branch DICs) and its routing rules, then proposes the change and
/// confirms the service's summary. The other companies and their rules are left as they are.
/// </summary>
public sealed class EditModulesDialogViewModel : DialogViewModel
{
    private readonly ShellContext _context;
    private readonly IServiceSession _session;
    private readonly RpSettingsV1 _current;
    private readonly CultureInfo _culture;
    private InfoBarItem? _message;
    private bool _isBusy;

    public EditModulesDialogViewModel(ShellContext context, IServiceSession session, RpSettingsV1 current, string companyId)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentException.ThrowIfNullOrEmpty(companyId);

        _context = context;
        _session = session;
        _current = current;
        _culture = context.Culture;
        CompanyId = companyId;
        // First throws if companyId is not among the current companies, so the dialog cannot be
        // opened for an unknown company.
        var company = current.Companies.First(c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal));

        Modules = new ModulesEditor(_culture, company.Branches);
        Routing = new RoutingEditor(Modules);
        // Only this company's rules are loaded; the other companies' rules stay in _current and
        // Proposed copies them back unchanged.
        foreach (var rule in current.Routing.Where(r => string.Equals(r.CompanyId, companyId, StringComparison.Ordinal)))
        {
            Routing.Add(rule.ParticipantId, rule.Module, rule.Active);
        }

        Title = UiStrings.PagesB.Format("EditModules_Title", _culture, companyId);
        SaveLabel = UiStrings.PagesB.Get("Dialog_Save", _culture);
        CancelLabel = UiStrings.PagesB.Get("Dialog_Cancel", _culture);
        SaveCommand = new AsyncRelayCommand(SaveAsync, context.Faults, () => !IsBusy);
        CancelCommand = new RelayCommand(() => Close(), () => !IsBusy);
    }

    public string CompanyId { get; }

    public string Title { get; }

    public string SaveLabel { get; }

    public string CancelLabel { get; }

    public ModulesEditor Modules { get; }

    public RoutingEditor Routing { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public RelayCommand CancelCommand { get; }

    public InfoBarItem? Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // When the value is unchanged no notifications are raised; otherwise CanDismiss and
            // both commands' enabled state are refreshed with it.
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(CanDismiss));
            SaveCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
        }
    }

    public override bool CanDismiss => !IsBusy;

    /// <summary>The settings with this company's branches and rules replaced by the edited ones.</summary>
    public RpSettingsV1 Proposed => _current with
    {
        Companies = [.. _current.Companies.Select(c => string.Equals(c.CompanyId, CompanyId, StringComparison.Ordinal)
            ? c with { Branches = Modules.Branches }
            : c)],
        Routing = [.. _current.Routing.Where(r => !string.Equals(r.CompanyId, CompanyId, StringComparison.Ordinal)),
            .. Routing.Rules(CompanyId)],
    };

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Participant IDs from every other company's rules, handed to routing validation so the
        // edited rules are checked against them.
        var others = _current.Routing
            .Where(r => !string.Equals(r.CompanyId, CompanyId, StringComparison.Ordinal))
            .Select(r => r.ParticipantId);
        // Routing is validated only when the modules editor reports no refusal; the first refusal
        // is shown and nothing is sent.
        if ((Modules.Validate() ?? Routing.Validate(others)) is { } refusal)
        {
            Message = new InfoBarItem(StatusTone.Error, StateFormat.Reason(refusal, _culture));
            return;
        }

        // Clears any earlier refusal or failure before the new attempt.
        Message = null;
        IsBusy = true;
        ChangeOutcome outcome;
        try
        {
            // Proposed is built at this moment from the editors' current state;
            // ConfigureAwait(true) brings the continuation back to the captured context, where
            // IsBusy and Message are set and raise their change notifications.
            outcome = await ChangeConfirmation.ProposeAndConfirmAsync(
                _context, _session, new ProposeChangeRequest(Proposed, []), null, cancellationToken, CompanyId)
                .ConfigureAwait(true);
        }
        finally
        {
            // In finally so the commands become usable again even when the call throws.
            IsBusy = false;
        }

        if (outcome.IsApplied)
        {
            Close(true);
            return;
        }

        // A cancelled change is shown as neutral; anything else that was not applied is an error
        // carrying the outcome's description.
        Message = outcome.Kind == ChangeOutcomeKind.Cancelled
            ? new InfoBarItem(StatusTone.Neutral, UiStrings.PagesB.Get("Change_Cancelled", _culture))
            : new InfoBarItem(StatusTone.Error, UiStrings.PagesB.Get("Change_Failed", _culture), outcome.Describe(_culture));
    }
}
