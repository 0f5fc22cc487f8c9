using System.Collections.ObjectModel;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Wizard;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>One routed participant, delivered to <see cref="Module"/>'s branch.</summary>
public sealed class RoutingRowViewModel : ObservableObject
{
    private readonly RoutingEditor _owner;
    private string _participantId;
    private ModuleId? _module;

    internal RoutingRowViewModel(RoutingEditor owner, string participantId, ModuleId? module, bool active)
    {
        _owner = owner;
        _participantId = participantId;
        _module = module;
        Active = active;

        RemoveCommand = new RelayCommand(() => owner.Remove(this));
    }

    /// <summary>Stored as typed.</summary>
    public string ParticipantId
    {
        get => _participantId;
        set => SetProperty(ref _participantId, value ?? string.Empty);
    }

    public ModuleId? Module
    {
        get => _module;
        set
        {
            if (!SetProperty(ref _module, value)) return;

            OnPropertyChanged(nameof(Dic));
        }
    }

    /// <summary>Empty when no <see cref="Module"/> is chosen or it is not selected.</summary>
    public string Dic
    {
        get => Module is { } module ? _owner.Modules.DicOf(module) ?? string.Empty : string.Empty;
    }

    public bool Active { get; }

    /// <summary>The selected inbound modules.</summary>
    public IReadOnlyList<ModuleId> ModuleOptions
    {
        get => _owner.Modules.InboundModules;
    }

    public RelayCommand RemoveCommand { get; }

    internal void Refresh()
    {
        if (Module is { } current && !ModuleOptions.Contains(current))
        {
            Module = ModuleOptions.Count > 0 ? ModuleOptions[0] : null;
        }

        OnPropertyChanged(nameof(ModuleOptions));
        OnPropertyChanged(nameof(Dic));
    }
}

/// <summary>The routing table — one row per participant.</summary>
public sealed class RoutingEditor : ObservableObject
{
    #region

    public RoutingEditor(ModulesEditor modules)
    {
        ArgumentNullException.ThrowIfNull(modules);

        Modules = modules;

        Modules.Changed += (_, _) =>
        {
            foreach (RoutingRowViewModel row in Rows) row.Refresh();

            OnPropertyChanged(nameof(HasInboundModules));
        };

        AddCommand = new RelayCommand(() => Add(string.Empty));
    }

    #endregion

    #region Data

    public const string SkDicScheme = "0245:";

    #endregion

    #region Props

    public ObservableCollection<RoutingRowViewModel> Rows { get; } = [];
    public ModulesEditor Modules { get; }

    /// <summary>False when no selected module could be named by a rule.</summary>
    public bool HasInboundModules { get => Modules.InboundModules.Count > 0; }

    #endregion

    #region Ops

    public event EventHandler? Changed;
    public RelayCommand AddCommand { get; }

    /// <param name="module">
    ///   Defaults to the first inbound module (<see langword="null"/> while none is).
    /// </param>
    public RoutingRowViewModel Add(
        string participantId,
        ModuleId? module = null,
        bool active = true)
    {
        ArgumentNullException.ThrowIfNull(participantId);

        IReadOnlyList<ModuleId> options = Modules.InboundModules;
        RoutingRowViewModel row = new(this, participantId, module ?? (options.Count > 0 ? options[0] : null), active);

        Rows.Add(row);
        return row;
    }

    internal void Remove(RoutingRowViewModel row)
    {
        Rows.Remove(row);
    }

    /// <summary>Pre-fills an empty table: one row per participant id of <paramref name="identity"/>, or else
    /// one row for the first inbound module's DIC under <see cref="SkDicScheme"/>.</summary>
    public void Suggest(KeyIdentity? identity)
    {
        if (Rows.Count > 0 || !HasInboundModules) return;

        if (identity is { ParticipantIds.Count: > 0 })
        {
            foreach (string participantId in identity.ParticipantIds) Add(participantId);

            return;
        }

        if (Modules.DicOf(Modules.InboundModules[0]) is { Length: > 0 } dic) Add(SkDicScheme + dic);
    }

    #endregion

    #region Build

    /// <summary>Rows that name a module; the rest are skipped.</summary>
    public IReadOnlyList<RoutingSelection> Selections
    {
        get
        {
            List<RoutingSelection> selections = [];

            selections.AddRange(
                Routed().Select(x => new RoutingSelection(x.Row.ParticipantId, x.Module, x.Row.Dic)));

            return new ReadOnlyCollection<RoutingSelection>(selections);
        }
    }

    public IReadOnlyList<RoutingRuleV1> Rules(string companyId)
    {
        List<RoutingRuleV1> rules = [];

        rules.AddRange(Routed().Select(x => new RoutingRuleV1
        {
            ParticipantId = x.Row.ParticipantId,
            CompanyId = companyId,
            Module = x.Module,
            Dic = x.Row.Dic,
            Active = x.Row.Active,
        }));

        return new ReadOnlyCollection<RoutingRuleV1>(rules);
    }

    /// <summary>The rows that name a module — <see cref="Selections"/> and <see cref="Rules"/> both project from it.</summary>
    private IEnumerable<(RoutingRowViewModel Row, ModuleId Module)> Routed()
    {
        foreach (RoutingRowViewModel row in Rows)
        {
            if (row.Module is { } module) yield return (row, module);
        }
    }

    #endregion

    #region Validation

    /// <summary>First failing rule's validation key, or <see langword="null"/> when routing is valid.
    /// <paramref name="otherCompaniesIds"/> are participant ids already used elsewhere; none may repeat.</summary>
    public string? Validate(IEnumerable<string>? otherCompaniesIds = null)
    {
        if (Rows.Any(r => string.IsNullOrWhiteSpace(r.ParticipantId)))
        {
            return "routing_participant_invalid";
        }

        if (Rows.Any(r => r.Module is null)) return "routing_module_not_inbound";

        List<string> all = [.. Rows.Select(r => r.ParticipantId), .. otherCompaniesIds ?? []];

        return all.Distinct(StringComparer.Ordinal).Count() == all.Count
            ? null
            : "routing_participant_duplicate";
    }

    #endregion
}
