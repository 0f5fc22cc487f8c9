using System.Collections.ObjectModel;
using System.Globalization;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>One <see cref="ModuleId"/> the company may run: whether it is selected, and the branch DIC it runs on.</summary>
public sealed class ModuleRowViewModel : ObservableObject
{
    #region

    internal ModuleRowViewModel(ModuleId module, CultureInfo culture, Action changed)
    {
        Module = module;
        Label = UiStrings.PagesB.Get("Module_" + module, culture);
        DicAccessibleName = UiStrings.PagesB.Format("Modules_DicFor", culture, module);
        _changed = changed;
    }

    #endregion

    #region Data

    private readonly Action _changed;
    private bool _isSelected;
    private string _dic = string.Empty;

    #endregion

    #region Props

    /// <summary>The module this row stands for.</summary>
    public ModuleId Module { get; }

    /// <summary>Localized display name of <see cref="Module"/>.</summary>
    public string Label { get; }

    /// <summary>Accessible name of the row's DIC field.</summary>
    public string DicAccessibleName { get; }

    /// <summary>Whether the module receives routed documents, so a routing rule may name it.</summary>
    public bool IsInbound { get => Module is ModuleId.PU or ModuleId.JU; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetProperty(ref _isSelected, value)) return;
            _changed();
        }
    }

    /// <summary>Stored as typed; validation tests the trimmed value with <see cref="ModulesEditor.IsDic"/>.</summary>
    public string Dic
    {
        get => _dic;
        set
        {
            if (!SetProperty(ref _dic, value ?? string.Empty)) return;
            _changed();
        }
    }

    #endregion
}

/// <summary>Which modules a company runs, and the branch DIC each one runs on.</summary>
public sealed class ModulesEditor : ObservableObject
{
    #region Ctor

    /// <param name="initial">Branches to pre-select, with their DICs.</param>
    public ModulesEditor(CultureInfo culture, IReadOnlyList<BranchSettingsV1>? initial = null)
    {
        ArgumentNullException.ThrowIfNull(culture);

        List<ModuleRowViewModel> rows = [];

        rows.AddRange(Enum.GetValues<ModuleId>().Select(m => new ModuleRowViewModel(m, culture, OnRowChanged)));

        Rows = new ReadOnlyCollection<ModuleRowViewModel>(rows);

        foreach (BranchSettingsV1 branch in initial ?? [])
        {
            ModuleRowViewModel row = Rows.First(r => r.Module == branch.Module);

            row.Dic = branch.Dic;
            row.IsSelected = true;
        }
    }

    #endregion

    #region Props

    public IReadOnlyList<ModuleRowViewModel> Rows { get; }

    /// <summary>Selected rows in <see cref="ModuleId"/> declaration order, with trimmed DICs.</summary>
    public IReadOnlyList<BranchSettingsV1> Branches
    {
        get
        {
            List<BranchSettingsV1> branches = [];

            branches.AddRange(Rows.Where(r => r.IsSelected).Select(
                r => new BranchSettingsV1 { Module = r.Module, Dic = r.Dic.Trim() }));

            return new ReadOnlyCollection<BranchSettingsV1>(branches);
        }
    }

    /// <summary>The selected modules a routing rule may name, drawn from <see cref="Rows"/>.</summary>
    public IReadOnlyList<ModuleId> InboundModules
    {
        get
        {
            List<ModuleId> modules = [];

            modules.AddRange(Rows.Where(r => r.IsSelected && r.IsInbound).Select(r => r.Module));

            return new ReadOnlyCollection<ModuleId>(modules);
        }
    }

    /// <summary><see langword="null"/> for a module not selected.</summary>
    public string? DicOf(ModuleId module) =>
        Rows.FirstOrDefault(r => r.Module == module && r.IsSelected)?.Dic.Trim();

    #endregion

    #region Ops

    public event EventHandler? Changed;

    private void OnRowChanged()
    {
        OnPropertyChanged(nameof(Branches));
        OnPropertyChanged(nameof(InboundModules));

        Changed?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Validation

    /// <summary>Exactly ten ASCII digits.</summary>
    internal static bool IsDic(string dic) => dic.Length == 10 && dic.All(char.IsAsciiDigit);

    /// <summary>First failing rule's validation key, or <see langword="null"/>.</summary>
    public string? Validate()
    {
        if (Branches.Count == 0) return "company_no_branches";
        if (Branches.Any(b => !IsDic(b.Dic))) return "branch_dic_invalid";

        return null;
    }

    #endregion
}
