using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.ViewModels.Settings;
namespace Lanmedor.Tray.Core.ViewModels.Routing
{
    /// <summary>
    /// One saved routing rule, as a row of the rules list (P16.6).
    /// </summary>
    public sealed class RoutingRuleRow : ObservableObject
    {
        private readonly Action _changed;

        private RoutingRuleV1 _rule;

        /// <summary>
        /// Wraps one rule. changed is required and runs after every Rule swap that SetProperty
        /// reports as a change.
        /// </summary>
        public RoutingRuleRow(
            RoutingRuleV1 rule,
            Action changed,
            Func<RoutingRuleRow, CancellationToken, Task> edit,
            IFaultReporter faults,
            WriteGate? writes = null)
        {
            ArgumentNullException.ThrowIfNull(rule, nameof(rule));
            ArgumentNullException.ThrowIfNull(edit, nameof(edit));
            _rule = rule;
            _changed = changed ?? throw new ArgumentNullException(nameof(changed));

            // With a WriteGate the edit runs through the gate's command, and without one it is a
            // plain async command. Both pass this row to edit.
            EditCommand = writes is null
                ? new AsyncRelayCommand(ct => edit(this, ct), faults)
                : writes.Command(ct => edit(this, ct), faults);
        }

        /// <summary>
        /// Replaced whole. Raising every shown property around the swap
        /// keeps the row in step with the rule.
        /// </summary>
        public RoutingRuleV1 Rule
        {
            get => _rule;
            set
            {
                ArgumentNullException.ThrowIfNull(value, nameof(value));
                // When SetProperty reports no change, neither the shown properties nor the owner
                // are told.
                if (SetProperty(ref _rule, value, nameof(Rule)))
                {
                    OnPropertyChanged(nameof(ParticipantId));
                    OnPropertyChanged(nameof(CompanyId));
                    OnPropertyChanged(nameof(Module));
                    OnPropertyChanged(nameof(Dic));
                    OnPropertyChanged(nameof(Active));
                    // The owner is told the rule changed.
                    _changed();
                }
            }
        }

        public string ParticipantId => _rule.ParticipantId;

        public string CompanyId => _rule.CompanyId;

        /// <summary>
        /// The enum's own name, and nothing translated. It is the settings
        /// contract's spelling and the twin branch table's (§84.3.3), so a
        /// culture for it would be a culture for a value that may never
        /// legitimately appear off the wire.
        /// </summary>
        public string Module => ModuleText(_rule.Module);

        public string Dic => _rule.Dic;

        public bool Active
        {
            get => _rule.Active;
            // Toggling builds a copy and goes through Rule, so the row's notifications and the
            // owner's callback fire as for any other replacement.
            set => Rule = _rule with { Active = value };
        }

        public AsyncRelayCommand EditCommand { get; }



        // --------------------------------------------------------------
        //  Text
        // --------------------------------------------------------------

        /// <summary>
        /// The enum's own name, and nothing translated. It is the settings
        /// contract's spelling and the twin branch table's (§84.3.3), so a
        /// culture for it would be a culture for a value that may never
        /// legitimately appear off the wire.
        /// </summary>
        internal static string ModuleText(ModuleId module) => module switch
        {
            ModuleId.PU => "PU",
            ModuleId.JU => "JU",
            ModuleId.SKLD => "SKLD",
            ModuleId.SERV => "SERV",
            _ => module.ToString(),
        };
    }
}
