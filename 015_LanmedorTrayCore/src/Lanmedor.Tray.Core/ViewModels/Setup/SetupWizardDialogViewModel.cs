using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Settings;

namespace Lanmedor.Tray.Core.ViewModels.Setup;

/// <summary>
/// The setup wizard's state machine: a network folder, one or more
/// companies, a connection check. Reopening it resumes at the first
/// unfinished step, so finishing it later is simply opening it again.
/// Every value arrives as data from <see cref="Lanmedor.Ipc"/>;
/// this class decides nothing about whether a root or a company is valid.
/// </summary>
public sealed class SetupWizardDialogViewModel : DialogViewModel
{
    private readonly ShellContext _context;
    private readonly CultureInfo _culture;
    private SetupWizardStep _step;
    private string? _pickedRoot;
    private InfoBarItem? _message;
    private RunConnectionCheckResult? _check;
    private IReadOnlyList<ConnectionCheckRow> _checkRows = [];
    private bool _isBusy;

    // Finishing leaves every step behind, so a closed wizard owns no state
    // and reopens from the checklist. One instance per trigger, as with
    // every dialog here.
    public SetupWizardDialogViewModel(ShellContext context, SetupWizardStart start)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _culture = context.Culture;
        Title = UiStrings.Setup.Get("Setup_Title", _culture);

        // Next depends on IsBusy and CanAdvance. RaiseCommands must run whenever either of them
        // can change.
        NextCommand = new AsyncRelayCommand(NextAsync, context.Faults, () => !IsBusy && CanAdvance);
        BackCommand = new RelayCommand(Back, () => !IsBusy && Step != SetupWizardStep.Welcome);
        LaterCommand = new RelayCommand(() => Close(), () => !IsBusy);
        AddCompanyCommand = new AsyncRelayCommand(AddCompanyAsync, context.Faults,
            () => !IsBusy && SetupChecklist.HasRoot(Settings));
        RecheckCommand = new AsyncRelayCommand(RunCheckAsync, context.Faults,
            () => !IsBusy);

        // Assigned to the field, not through Step, so construction neither clears Message nor
        // raises step notifications.
        _step = FirstStep(start);
        context.State.PropertyChanged += OnStateChanged;
        // Unsubscribes on close. Otherwise the shared state source would keep calling into a
        // closed wizard and keep it alive.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsOpen) && !IsOpen)
                context.State.PropertyChanged -= OnStateChanged;
        };

        // Resuming on the check step must run it: the page never shows a
        // stale or empty result as current.
        if (_step == SetupWizardStep.Check)
            PendingCheck = RecheckCommand.ExecuteAsync();
    }

    // Test seam: the check the wizard starts on opening, so a test awaits
    // the run it expects instead of sleeping and hoping.
    internal Task PendingCheck { get; }

    // The generic dialog chrome binds Title, so each concrete dialog
    // supplies it explicitly.
    public string Title { get; }

    /// <summary>True only when the wizard finished rather than being backed
    /// out of. A backed-out wizard still leaves its steps unfinished,
    /// because the checklist is set by the service; nothing is recorded as
    /// skipped.</summary>
    public bool Finished { get; private set; }

    public SetupWizardStep Step
    {
        get => _step;
        private set
        {
            if (SetProperty(ref _step, value))
            {
                // Moving to another step drops any message left by the previous one.
                Message = null;
                RaiseStep();
            }
        }
    }

    /// <summary>
    /// Rebuilt on every read. It relies on the enum's declared order matching the wizard's order.
    /// For example, on Company the items Welcome, Folder and Company are marked reached, and only
    /// Company is marked current.
    /// </summary>
    public IReadOnlyList<WizardStepItem> Steps =>
    [
        .. Enum.GetValues<SetupWizardStep>().Select(s => new WizardStepItem(
            UiStrings.Setup.Get("Setup_Step_" + s, _culture),
            (int)s <= (int)Step,
            s == Step)),
    ];

    public bool IsWelcomeStep => Step == SetupWizardStep.Welcome;
    public bool IsFolderStep => Step == SetupWizardStep.Folder;
    public bool IsCompanyStep => Step == SetupWizardStep.Company;
    public bool IsCheckStep => Step == SetupWizardStep.Check;
    public bool IsDoneStep => Step == SetupWizardStep.Done;
    public string NextLabel => UiStrings.Setup.Get("Setup_Next_" + Step, _culture);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(CanDismiss));
            RaiseCommands();
        }
    }

    /// <summary>No step abandons one in flight: busy, not closable.</summary>
    public override bool CanDismiss => !IsBusy;

    public InfoBarItem? Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public AsyncRelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand LaterCommand { get; }

    private Lanmedor.Contracts.Settings.RpSettingsV1? Settings => _context.State.Settings;

    // The folder the wizard proposes: a pick in progress, otherwise what is
    // saved. Null means nothing chosen, which is when Next does not advance.
    public string? EffectiveRoot => _pickedRoot
        ?? Settings?.PendingRoot ?? Settings?.Root;

    public string RootText => EffectiveRoot ?? UiStrings.Setup.Get("Setup_RootNotSet", _culture);

    public bool HasUnsavedRoot => _pickedRoot is not null;

    public void ChooseRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var pick = MappedDrivePath.Resolve(path, _context.Drives);
        var current = Settings?.PendingRoot ?? Settings?.Root;
        // A pick equal to what is already saved is dropped, so HasUnsavedRoot stays false. The
        // comparison is ordinal, so a difference only in letter case counts as a change.
        _pickedRoot = string.Equals(pick.Path, current, StringComparison.Ordinal)
            ? null
            : pick.Path;
        // Resolution has already happened: the service receives a UNC path,
        // never a letter this session owns.
        var mapped = pick.MappedFrom;
        Message = mapped is null
            ? null
            : new InfoBarItem(StatusTone.Neutral,
                UiStrings.Setup.Get("Root_MappedConverted_Title", _culture),
                UiStrings.Setup.Format("Root_MappedConverted_Text", _culture, mapped, pick.Path));
        RaiseRoot();
    }

    public IReadOnlyList<SetupCompanyRow> Companies =>
    [
        .. (Settings?.Companies ?? []).Select(c => new SetupCompanyRow(
            c.CompanyId,
            UiStrings.Setup.Format("Setup_CompanyDetail", _culture,
                string.Join(", ", c.Branches.Select(b => b.Module).Distinct()
                    .Select(m => AgendaNames.Name(m, _culture))),
                Overview.StateFormat.Mode(c.Mode, _culture)),
            c.Mode == Lanmedor.Contracts.CompanyMode.Sandbox)),
    ];

    public bool HasCompanies => Settings?.Companies is { Count: > 0 };

    public string AddCompanyLabel =>
        UiStrings.Setup.Get(HasCompanies ? "Setup_AddAnother" : "Setup_AddCompany", _culture);

    public AsyncRelayCommand AddCompanyCommand { get; }

    public IReadOnlyList<ConnectionCheckRow> CheckRows
    {
        get => _checkRows;
        private set => SetProperty(ref _checkRows, value);
    }

    public AsyncRelayCommand RecheckCommand { get; }

    public bool CheckPassed => ConnectionCheckGate.Passed(_check);

    /// <summary>
    /// Welcome and Done always allow Next.
    /// </summary>
    private bool CanAdvance => Step switch
    {
        SetupWizardStep.Folder => EffectiveRoot is not null,
        SetupWizardStep.Company => HasCompanies,
        // No account at all, or a check that did not run, blocks Done:
        // going on past them would point a finished setup at nothing.
        SetupWizardStep.Check => CheckPassed,
        _ => true,
    };

    private SetupWizardStep FirstStep(SetupWizardStart start)
    {
        var rootOk = SetupChecklist.HasRoot(Settings);
        var companiesOk = HasCompanies;
        // A Folder start always opens the folder step. A ConnectionCheck start is honoured only
        // when both root and companies exist. Otherwise the first unmet item wins: for example, a
        // root with no company opens on Company.
        return start switch
        {
            SetupWizardStart.Folder => SetupWizardStep.Folder,
            SetupWizardStart.ConnectionCheck when rootOk && companiesOk => SetupWizardStep.Check,
            _ => (rootOk, companiesOk) switch
            {
                (false, false) => SetupWizardStep.Welcome,
                (false, _) => SetupWizardStep.Folder,
                (_, false) => SetupWizardStep.Company,
                _ => SetupWizardStep.Check,
            },
        };
    }

    private void Back()
    {
        // Relies on the enum order. Welcome is the floor.
        if (Step > SetupWizardStep.Welcome) Step--;
    }

    private async Task NextAsync(CancellationToken cancellationToken)
    {
        switch (Step)
        {
            case SetupWizardStep.Welcome:
                Step = SetupWizardStep.Folder;
                break;
            case SetupWizardStep.Folder:
                if (await SaveRootAsync(cancellationToken)) Step = SetupWizardStep.Company;
                break;
            case SetupWizardStep.Company:
                // Step is set before the run because changing Step clears Message. Done the other
                // way round, the running and result messages would be wiped.
                Step = SetupWizardStep.Check;
                await RunCheckAsync(cancellationToken);
                break;
            case SetupWizardStep.Check:
                if (CheckPassed) Step = SetupWizardStep.Done;
                break;
            default:
                // Only Done reaches this branch. Finished is set before Close so anything reacting
                // to the close already sees it.
                Finished = true;
                Close(true);
                break;
        }
    }

    /// <summary>Saves the picked root through the shared validate → confirm
    /// → save path. No pick means nothing changed: advancing over an
    /// unchanged root is not a save.</summary>
    private async Task<bool> SaveRootAsync(CancellationToken cancellationToken)
    {
        // With no pick there is nothing to save. The wizard advances only if a root already
        // exists.
        if (_pickedRoot is not { } root) return EffectiveRoot is not null;
        IsBusy = true;
        try
        {
            RpSettingsV1 current;
            await using (var session = _context.Sessions.Open())
            {
                // The service's current settings are read here rather than the cached state, so
                // the comparison and the proposal rest on what the service holds now.
                current = (await session.GetSettingsAsync(cancellationToken).ConfigureAwait(true)).Settings;
            }
            // The pick already matches what the service holds. The pick is dropped and no confirm
            // dialog is shown.
            if (string.Equals(root, current.PendingRoot ?? current.Root, StringComparison.Ordinal))
            {
                _pickedRoot = null;
                RaiseRoot();
                return true;
            }

            IsBusy = false; // The confirm dialog must be usable.
            var outcome = await ServiceChange.ProposeAndConfirmAsync(
                _context.Sessions, ConfirmChangeDialogs.For(_context),
                Lanmedor.Tray.Core.Settings.SettingsEdits.WithRoot(current, root),
                current, cancellationToken).ConfigureAwait(true);
            IsBusy = true;
            switch (outcome.Kind)
            {
                case SaveOutcomeKind.Applied:
                    _pickedRoot = null;
                    // The refresh comes before RaiseRoot. With the pick cleared, EffectiveRoot
                    // then reads the newly saved root rather than the old one.
                    await _context.State.RefreshAsync(cancellationToken).ConfigureAwait(true);
                    RaiseRoot();
                    return true;
                case SaveOutcomeKind.Cancelled:
                    return false; // Nothing changed; say nothing.
                default:
                    Message = new InfoBarItem(StatusTone.Error,
                        UiStrings.Setup.Get("Setup_RootRefused", _culture), Overview.StateFormat.Reason(
                        outcome.Errors.Count > 0 ? outcome.Errors[0].Code : outcome.Code, _culture));
                    return false;
            }
        }
        catch (Exception ex) when (Overview.StateFormat.Fault(ex, _culture) is { } fault)
        {
            Message = new InfoBarItem(StatusTone.Error,
                UiStrings.Setup.Get("Setup_RootRefused", _culture), fault);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Adds a company and refreshes; the picked folder stays
    /// picked and uncommitted.</summary>
    private async Task AddCompanyAsync(CancellationToken cancellationToken)
    {
        Message = null;
        // The session stays open for the whole method because the add-company dialog is handed it.
        await using var session = _context.Sessions.Open();
        RpSettingsV1 current;
        try
        {
            current = (await session.GetSettingsAsync(cancellationToken).ConfigureAwait(true)).Settings;
        }
        catch (Exception ex) when (Overview.StateFormat.Fault(ex, _culture) is { } fault)
        {
            Message = new InfoBarItem(StatusTone.Error, fault);
            return;
        }

        // Checked against the freshly read settings, since the root may have gone since the
        // command was enabled.
        if (!SetupChecklist.HasRoot(current))
        {
            Step = SetupWizardStep.Folder;
            Message = new InfoBarItem(StatusTone.Warning,
                UiStrings.Setup.Get("Setup_CompanyNeedsRoot", _culture));
            return;
        }

        var dialog = new AddCompanyDialogViewModel(_context, session, current);
        // Anything but an explicit true, such as a cancel or dismiss, leaves without refreshing or
        // showing a message.
        if (await _context.Dialogs.ShowAsync(dialog, cancellationToken).ConfigureAwait(true) != true)
            return;
        await _context.State.RefreshAsync(cancellationToken).ConfigureAwait(true);
        Message = new InfoBarItem(StatusTone.Ok,
            UiStrings.Setup.Get("Setup_CompanySaved", _culture));
        RaiseSettings();
    }

    /// <summary>Runs the diagnostic, which changes nothing, and refreshes.
    /// The result is held as received and judged through
    /// <see cref="ConnectionCheckGate"/> — nothing here sorts the rows.</summary>
    private async Task RunCheckAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Message = new InfoBarItem(StatusTone.Neutral,
            UiStrings.Setup.Get("Check_Running", _culture));
        // The old result is cleared before the run. A failed run then leaves no stale rows, and
        // CheckPassed is false.
        _check = null;
        CheckRows = [];
        try
        {
            await using var session = _context.Sessions.Open();
            var result = await session.RunConnectionCheckAsync(
                new RunConnectionCheckRequest(), cancellationToken).ConfigureAwait(true);
            _check = result;
            _context.Setup.Record(result);
            CheckRows = [.. result.Items.Select(Row)];
            Message = CheckPassed
                ? new InfoBarItem(StatusTone.Ok, UiStrings.Setup.Get("Check_Passed", _culture))
                : new InfoBarItem(StatusTone.Error, UiStrings.Setup.Get("Check_Blocked", _culture),
                    UiStrings.Setup.Get("Check_BlockedHint", _culture));
        }
        catch (Exception ex) when (Overview.StateFormat.Fault(ex, _culture) is { } fault)
        {
            Message = new InfoBarItem(StatusTone.Error,
                UiStrings.Setup.Get("Check_NotRun", _culture), fault);
        }
        catch (IpcRefusedException ex)
        {
            Message = new InfoBarItem(StatusTone.Error,
                UiStrings.Setup.Get("Check_NotRun", _culture),
                Overview.StateFormat.Reason(ex.Error.Code, _culture));
        }
        finally
        {
            IsBusy = false;
            // Raised in finally because _check changes on every path, including failures.
            OnPropertyChanged(nameof(CheckPassed));
        }
        // Runs after the check whether it passed, failed or did not run. A failure here is not
        // reported as a check failure.
        await _context.State.RefreshAsync(cancellationToken).ConfigureAwait(true);
    }

    private ConnectionCheckRow Row(ConnectionCheckItem item)
    {
        // Only the clock_skew item carries a skew in its detail.
        var skew = item.Code == "clock_skew" ? Skew(item.Detail) : null;
        return new ConnectionCheckRow(
            ConnectionCheckText.Title(item, _culture, skew),
            SecondLine(item),
            item.Status == ConnectionCheckStatus.Ok || item.ReasonCode is null
                ? null
                // The reason's own verbatim SK/EN sentence, never
                // translated here.
                : Overview.StateFormat.Reason(item.ReasonCode, _culture),
            ConnectionCheckText.Remedy(item, _culture),
            ConnectionCheckText.Tone(item));
    }

    private string? SecondLine(ConnectionCheckItem item) => item.Code switch
    {
        "server_reachable" => item.Detail,
        "key_valid" when item.Status != ConnectionCheckStatus.Skipped &&
            DateOnly.TryParseExact(item.Detail, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var until) =>
            UiStrings.Setup.Format("Check_Detail_ValidUntil", _culture,
                until.ToString("d", _culture)),
        "folders_ready" => Settings?.Root,
        "routing_set" when item.Status == ConnectionCheckStatus.Ok &&
            int.TryParse(item.Detail, NumberStyles.None, CultureInfo.InvariantCulture,
                out var count) => Rules(count),
        _ => null,
    };

    private string Rules(int count)
    {
        // Plural forms: exactly 1 uses One. In Slovak, 2 to 4 use Few. Every other count, 0
        // included, uses Many. So 3 gives Few in Slovak and Many in English.
        var key = count == 1
            ? "Check_Rules_One"
            : Overview.StateFormat.IsSlovak(_culture) && count is >= 2 and <= 4
                ? "Check_Rules_Few"
                : "Check_Rules_Many";
        return UiStrings.Setup.Format(key, _culture, count);
    }

    private string? Skew(string detail)
    {
        if (!int.TryParse(detail, NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var seconds)) return null;
        // The value is widened to long before Abs, because Math.Abs(int.MinValue) throws. Example:
        // -90 gives 90 and shows as 1 minute, since integer division truncates. 59 still shows as
        // seconds.
        var abs = Math.Abs((long)seconds);
        return abs < 60
            ? UiStrings.Setup.Format("Format_Seconds_Invariant", _culture, abs)
            : UiStrings.Setup.Format("Format_Minutes_Invariant", _culture, abs / 60);
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ServiceStateSource.Settings)) return;
        RaiseSettings();
        FollowSettings();
    }

    // Settings changed elsewhere while the wizard is open: step back to
    // where that change still needs doing.
    private void FollowSettings()
    {
        // Only the Company and Check steps follow outside changes. A busy wizard is left alone so
        // an operation in flight is not moved under it.
        if (Settings is null || IsBusy || Step is not (SetupWizardStep.Company or SetupWizardStep.Check))
            return;

        // A lost root sends the wizard back to Folder. Lost companies send Check back to Company.
        // A Company step with no companies simply stays.
        if (!SetupChecklist.HasRoot(Settings))
            Step = SetupWizardStep.Folder;
        else if (Step == SetupWizardStep.Check && !HasCompanies)
            Step = SetupWizardStep.Company;
    }

    private void RaiseStep()
    {
        OnPropertyChanged(nameof(Steps));
        OnPropertyChanged(nameof(IsWelcomeStep));
        OnPropertyChanged(nameof(IsFolderStep));
        OnPropertyChanged(nameof(IsCompanyStep));
        OnPropertyChanged(nameof(IsCheckStep));
        OnPropertyChanged(nameof(IsDoneStep));
        OnPropertyChanged(nameof(NextLabel));
        RaiseCommands();
    }

    private void RaiseRoot()
    {
        OnPropertyChanged(nameof(EffectiveRoot));
        OnPropertyChanged(nameof(RootText));
        OnPropertyChanged(nameof(HasUnsavedRoot));
        RaiseCommands();
    }

    private void RaiseSettings()
    {
        RaiseRoot();
        OnPropertyChanged(nameof(Companies));
        OnPropertyChanged(nameof(HasCompanies));
        OnPropertyChanged(nameof(AddCompanyLabel));
        RaiseCommands();
    }

    private void RaiseCommands()
    {
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        LaterCommand.NotifyCanExecuteChanged();
        AddCompanyCommand.NotifyCanExecuteChanged();
        RecheckCommand.NotifyCanExecuteChanged();
    }
}
