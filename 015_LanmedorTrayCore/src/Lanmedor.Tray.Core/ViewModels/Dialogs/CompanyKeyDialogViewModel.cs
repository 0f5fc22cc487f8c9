using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Overview;
using Lanmedor.Tray.Core.Wizard;
using SettingsModel = Lanmedor.Contracts.Settings.RpSettingsV1;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs
{
    /// <summary>
    /// The Change / Test key dialog. It tests a key in place, remembers the
    /// tested key and the expiry it shows, and - only when Change is chosen -
    /// sends the change through the shared binder, adding the tested key's
    /// expiry to the proposal. Testing a key never touches settings, company
    /// or exchange.
    /// </summary>
    public sealed class CompanyKeyDialogViewModel : DialogViewModel
    {
        private readonly ShellContext _context;
        private readonly IServiceSession _session;
        private readonly CompanySettingsV1 _company;
        private readonly IReadOnlyList<string> _routedIds;
        private readonly System.Globalization.CultureInfo _culture;

        private SecretString? _testedKey;
        private DateTimeOffset? _expiresAt;
        private InfoBarItem? _result;
        private bool _isBusy;
        private bool _tested;

        public CompanyKeyDialogViewModel(
            ShellContext context, IServiceSession session, SettingsModel current,
            string companyId, bool changeKey)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(current);
            ArgumentException.ThrowIfNullOrEmpty(companyId);

            _context = context;
            _session = session;
            _culture = context.Culture;
            _company = current.Companies.FirstOrDefault(
                           c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal))
                       ?? throw new ArgumentException("The company is not configured.", nameof(companyId));
            // The participant ids routed to this company, against which a
            // tested identity is validated.
            _routedIds = current.Routing
                .Where(r => string.Equals(r.CompanyId, companyId, StringComparison.Ordinal))
                .Select(r => r.ParticipantId)
                .ToList();

            IsChange = changeKey;
            Title = UiStrings.PagesB.Format(
                changeKey ? "KeyDialog_ChangeTitle" : "KeyDialog_TestTitle", _culture, companyId);
            Intro = UiStrings.PagesB.Format(
                changeKey ? "KeyDialog_ChangeIntro" : "KeyDialog_TestIntro", _culture,
                StateFormat.Mode(_company.Mode, _culture));

            SaveCommand = new AsyncRelayCommand(
                SaveAsync,
                faults: context.Faults,
                canExecute: () => IsChange && _tested && !IsBusy);
            CloseCommand = new RelayCommand(() => Close(), () => !IsBusy);
        }

        /// <summary>Raised after a test-only run and when a change is sent,
        /// so the page clears whatever it shows in its own key box.</summary>
        public event EventHandler? ClearKeyRequested;

        public bool IsChange { get; }

        public string CompanyId => _company.CompanyId;

        public string Title { get; }

        public string Intro { get; }

        public InfoBarItem? Result
        {
            get => _result;
            private set => SetProperty(ref _result, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(CanDismiss));
                    SaveCommand.NotifyCanExecuteChanged();
                    CloseCommand.NotifyCanExecuteChanged();
                }
            }
        }

        /// <summary>False while a run is in flight, so the key the run sends
        /// stays on screen until the outcome shows.</summary>
        public override bool CanDismiss => !IsBusy;

        public AsyncRelayCommand SaveCommand { get; }
        public RelayCommand CloseCommand { get; }

        /// <summary>True while a tested key waits to be sent.</summary>
        internal bool HasPendingKey => _testedKey is not null;

        /// <summary>
        /// Tests the key in place: the service derives the identity, the
        /// expiry shows, and the settings, company and exchange are untouched.
        /// </summary>
        public async Task TestKeyAsync(string key)
        {
            if (IsBusy)
            {
                return;
            }

            KeyEdited();
            if (string.IsNullOrEmpty(key))
            {
                Result = new InfoBarItem(StatusTone.Error,
                    StateFormat.Reason("key_empty", _culture), null);
                return;
            }

            IsBusy = true;
            try
            {
                try
                {
                    var outcome = await _session.TestAsync(
                            _company.CompanyId, key, _company.Mode, _context.Faults.Lifetime)
                        .ConfigureAwait(true);

                    string? refusal;
                    if (!outcome.Ok)
                    {
                        refusal = outcome.RefusalCode ?? "key_invalid";
                    }
                    else
                    {
                        // The identity is validated under each Dic configured
                        // for this company; the first refusal is shown.
                        refusal = _company.Branches.Select(b => b.Dic)
                            .Distinct(StringComparer.Ordinal)
                            .Select(dic => IdentityRule.Validate(outcome.Identity, dic, _routedIds))
                            .FirstOrDefault(c => c is not null);
                    }

                    if (refusal is not null)
                    {
                        Result = new InfoBarItem(StatusTone.Error,
                            UiStrings.PagesB.Get("Wizard_KeyInvalid", _culture),
                            StateFormat.Reason(refusal, _culture));
                        return;
                    }

                    _expiresAt = outcome.Identity?.ExpiresAt ?? _company.KeyExpiresAt;
                    _tested = true;
                    if (IsChange)
                    {
                        _testedKey = new SecretString(key);
                    }

                    var expiry = _expiresAt is { } at
                        ? UiStrings.PagesB.Format("Wizard_ValidUntil", _culture,
                            StateFormat.Date(at, _context.Time.LocalTimeZone, _culture))
                        : UiStrings.PagesB.Get("Wizard_ExpiryUnknown", _culture);
                    var warnings = outcome.LaneWarnings ?? Array.Empty<string>();
                    var detail = warnings.Count == 0
                        ? expiry
                        : expiry + Environment.NewLine +
                          string.Join(Environment.NewLine,
                              warnings.Select(c => StateFormat.Reason(c, _culture)));
                    Result = new InfoBarItem(
                        warnings.Count == 0 ? StatusTone.Ok : StatusTone.Warning,
                        UiStrings.PagesB.Get("Wizard_KeyValid", _culture), detail);
                }
                catch (Exception ex) when (StateFormat.Fault(ex, _culture) is { } reason)
                {
                    Result = new InfoBarItem(StatusTone.Error,
                        UiStrings.PagesB.Get("Wizard_KeyInvalid", _culture), reason);
                }
                catch (OperationCanceledException) when (_context.Faults.Lifetime.IsCancellationRequested)
                {
                    // The lifetime was cancelled while the test ran: nothing is reported.
                }
                catch (Exception ex)
                {
                    _context.Faults.Report(ex);
                }
            }
            finally
            {
                IsBusy = false;
                // A test-only run never keeps the key: the page clears its key box.
                if (!IsChange)
                {
                    ClearKeyRequested?.Invoke(this, EventArgs.Empty);
                }
                SaveCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>Editing the key voids any earlier test, so stale results never apply.</summary>
        public void KeyEdited()
        {
            _testedKey = null;
            _tested = false;
            Result = null;
            SaveCommand.NotifyCanExecuteChanged();
        }

        private async Task SaveAsync(CancellationToken cancellationToken)
        {
            var testedKey = _testedKey;
            if (testedKey is null)
            {
                return;
            }

            IsBusy = true;
            try
            {
                try
                {
                    // Re-read at apply time, put the expiry the tested key
                    // shows under this dialog's company, and propose a
                    // change whose single key change carries the tested key.
                    var settings = (await _session.GetSettingsAsync(cancellationToken)
                        .ConfigureAwait(true)).Settings;

                    var target = settings with
                    {
                        Companies = settings.Companies
                            .Select(c => string.Equals(c.CompanyId, _company.CompanyId, StringComparison.Ordinal)
                                ? c with { KeyExpiresAt = _expiresAt }
                                : c)
                            .ToList()
                    };

                    var proposal = new ProposeChangeRequest(target,
                        new[] { new KeyChangeWire(_company.CompanyId, testedKey.Reveal()) });

                    _testedKey = null;
                    _tested = false;
                    // The tested key goes with this proposal only; clearing
                    // the key box keeps a second Save from sending it again.
                    ClearKeyRequested?.Invoke(this, EventArgs.Empty);
                    IsBusy = false;
                    var outcome = await ChangeConfirmation.ProposeAndConfirmAsync(
                            _context, _session, proposal, cancellationToken: cancellationToken,
                            relevantCompanyId: _company.CompanyId)
                        .ConfigureAwait(true);

                    if (outcome.IsApplied)
                    {
                        Close(true);
                        return;
                    }

                    Result = outcome.Kind == ChangeOutcomeKind.Cancelled
                        ? new InfoBarItem(StatusTone.Neutral,
                            UiStrings.PagesB.Get("Change_Cancelled", _culture),
                            UiStrings.PagesB.Get("Wizard_KeyRetest", _culture))
                        : new InfoBarItem(StatusTone.Error,
                            UiStrings.PagesB.Get("Change_Failed", _culture),
                            outcome.Describe(_culture));
                }
                catch (Exception ex) when (StateFormat.Fault(ex, _culture) is { } reason)
                {
                    // A failed change voids the test; the key must be tested again.
                    _testedKey = null;
                    _tested = false;
                    Result = new InfoBarItem(StatusTone.Error,
                        UiStrings.PagesB.Get("Change_Failed", _culture), reason);
                }
            }
            finally
            {
                IsBusy = false;
                SaveCommand.NotifyCanExecuteChanged();
            }
        }
    }
}
