using System.Globalization;
using Lanmedor.Contracts;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Settings;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Settings;
using Lanmedor.Contracts.Settings;
namespace Lanmedor.Tray.Core.ViewModels.Routing
{
    /// <summary>
    /// Edits one routing rule. The rule is checked against the baseline settings plus the other
    /// rules, so the dialog never needs its own copy of the validation rules.
    /// </summary>
    public sealed class RoutingRuleDialogViewModel : DialogViewModel
    {
        private readonly RpSettingsV1 _baseline;

        private readonly IReadOnlyList<RoutingRuleV1> _others;
        private readonly CultureInfo _culture;
        private string _participantId;
        private string? _selectedCompany;
        private RoutingTargetOption? _selectedTarget;
        private bool _active;
        private IReadOnlyList<RoutingTargetOption> _targets = [];
        private IReadOnlyList<string> _errors = [];

        public string Title { get; }

        /// <summary>
        /// Companies that have at least one inbound module registered —
        /// the only ones a rule can point at (§84.3.3).
        /// </summary>
        public IReadOnlyList<string> Companies { get; }

        public string ParticipantId
        {
            get => _participantId;
            set => SetProperty(ref _participantId, value ?? string.Empty, nameof(ParticipantId));
        }

        public string? SelectedCompany
        {
            get => _selectedCompany;
            set
            {
                // An unchanged company returns here, so choosing the same company again keeps the
                // current target.
                if (!SetProperty(ref _selectedCompany, value, nameof(SelectedCompany)))
                    return;
                CompanySettingsV1? company = _baseline.Companies.FirstOrDefault(
                    c => string.Equals(c.CompanyId, value, StringComparison.Ordinal));
                // Targets is replaced before SelectedTarget is set, so the selection always comes
                // from the current list. A company missing from the baseline yields no targets.
                Targets = company is null ? [] : [.. InboundTargets(company)];
                // One target has no choice to make.
                SelectedTarget = Targets.Count == 1 ? Targets[0] : null;
            }
        }

        public IReadOnlyList<RoutingTargetOption> Targets
        {
            get => _targets;
            private set => SetProperty(ref _targets, value, nameof(Targets));
        }

        public RoutingTargetOption? SelectedTarget
        {
            get => _selectedTarget;
            set => SetProperty(ref _selectedTarget, value, nameof(SelectedTarget));
        }

        public bool Active
        {
            get => _active;
            set => SetProperty(ref _active, value, nameof(Active));
        }

        public IReadOnlyList<string> Errors
        {
            get => _errors;
            private set
            {
                if (SetProperty(ref _errors, value, nameof(Errors)))
                    OnPropertyChanged(nameof(HasErrors));
            }
        }

        public bool HasErrors => _errors.Count > 0;

        // --------------------------------------------------------------
        //  Result
        // --------------------------------------------------------------

        /// <summary>
        /// The rule entered, when valid. Read after the dialog closes.
        /// </summary>
        public RoutingRuleV1 Result { get; private set; }

        /// <summary>
        /// Validates the dialog and, when nothing is wrong, closes it with
        /// the rule as its result.
        /// </summary>
        public RelayCommand SaveCommand { get; }

        public RoutingRuleDialogViewModel(
            RpSettingsV1 baseline,
            IReadOnlyList<RoutingRuleV1> others,
            RoutingRuleV1? existing,
            CultureInfo culture)
        {
            ArgumentNullException.ThrowIfNull(baseline, nameof(baseline));
            ArgumentNullException.ThrowIfNull(others, nameof(others));
            ArgumentNullException.ThrowIfNull(culture, nameof(culture));

            _baseline = baseline;
            _others = others;
            _culture = culture;

            Title = LaneText.Get(
                existing is null ? "Routing_Dialog_AddTitle" : "Routing_Dialog_EditTitle", culture);

            Companies = [.. baseline.Companies
                .Where(c => InboundTargets(c).Any())
                .Select(c => c.CompanyId)];

            _participantId = existing?.ParticipantId ?? string.Empty;
            _active = existing?.Active ?? true;
            // This goes through the property, not the field, so Targets is filled before the
            // target match below. A lone inbound company is preselected for a new rule.
            SelectedCompany = existing?.CompanyId
                ?? (Companies.Count == 1 ? Companies[0] : null);
            // Matching on module and ordinal Dic replaces any single-target auto-pick. When the
            // stored target no longer exists, no target is selected and saving asks for one.
            if (existing is not null)
                SelectedTarget = Targets.FirstOrDefault(t =>
                    t.Module == existing.Module
                    && string.Equals(t.Dic, existing.Dic, StringComparison.Ordinal));

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(() => Close());
        }

        public RelayCommand CancelCommand { get; }

        // --------------------------------------------------------------
        //  Validation (P16.6)
        // --------------------------------------------------------------

        /// <summary>
        /// The candidate's errors, measured as the whole would store it.
        /// <see cref="SettingsValidator"/>, not a pane-local rule, so a
        /// rule this editor accepts is exactly one the agent accepts —
        /// within this dialog.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            if (_selectedCompany is null || _selectedTarget is null)
                return [LaneText.Get("Routing_Dialog_TargetRequired", _culture)];

            RoutingRuleV1 candidate = Candidate(_selectedCompany, _selectedTarget);
            // The candidate must appear at the index the editor will store
            // it at, or a duplicate or empty-participant diagnostic lands
            // on a row the dialog never shows.
            string field = $"routing[{_others.Count}]";

            RpSettingsV1 candidateSettings = _baseline.WithRouting(
                [.. _others, candidate]);

            // Several diagnostics can map to the same reason text, and each text is shown once.
            return SettingsValidator.Validate(candidateSettings, SettingsValidationOptions.Production)
                .Where(e => string.Equals(e.Field, field, StringComparison.Ordinal)
                    || e.Field.StartsWith(field + ".", StringComparison.Ordinal))
                .Select(e => LaneText.Reason(e.Code, _culture))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        private void Save()
        {
            IReadOnlyList<string> errors = Validate();
            // Errors is set even when the list is empty, which clears messages from an earlier
            // attempt.
            Errors = errors;
            // Validate already reports an error when either selection is null. These patterns only
            // give non-null locals for Candidate.
            if (errors.Count == 0
                && _selectedCompany is { } company
                && _selectedTarget is { } target)
            {
                Result = Candidate(company, target);
                Close(true);
            }
        }

        private RoutingRuleV1 Candidate(string company, RoutingTargetOption target) => new()
        {
            ParticipantId = _participantId,
            CompanyId = company,
            Module = target.Module,
            Dic = target.Dic,
            Active = _active,
        };

        /// <summary>
        /// A DIC is meaningful only where inbound traffic is. PU and JU
        /// take it; SKLD and SERV name no terminals at all (§84.3.3).
        /// </summary>
        private static IEnumerable<RoutingTargetOption> InboundTargets(CompanySettingsV1 company) => company.Branches
            .Where(b => b.Module is ModuleId.PU or ModuleId.JU)
            .Select(b => new RoutingTargetOption(b.Module, b.Dic));
    }
}
