using System.Globalization;
using Lanmedor.Contracts;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>One wizard step's chip (the "this is step N of M, at step K" indicator).</summary>
public sealed record WizardStepItem(string Label, bool IsReached, bool IsCurrent);

/// <summary>
/// One summary row of the confirmation page: the field's
/// human label and the value being applied, ready to bind.
/// </summary>
public sealed record ReviewRow(string Label, string Value);

/// <summary>One choice in the export target list.</summary>
public sealed record RoutingTargetOption(ModuleId? Module, string Label);

/// <summary>
/// One agenda row of the first-run choice: discovered agendas start selected, and every
/// change of the selection is reported to the owner.
/// </summary>
public sealed class AgendaRowViewModel : ObservableObject
{
    private readonly Action _changed;
    private bool _isSelected;

    internal AgendaRowViewModel(ModuleId module, DiscoveredBranch? found, CultureInfo culture, Action changed)
    {
        Module = module;
        _changed = changed;
        IsFound = found is not null;
        IsInbound = found?.InboundCapable ?? (module is ModuleId.PU or ModuleId.JU);
        Name = AgendaNames.Name(module, culture);
        Detail = found is null
            ? UiStrings.Setup.Get("Found_NotFound", culture)
            : UiStrings.Setup.Format(
                IsInbound ? "Found_Inbound" : "Found_OutboundOnly",
                culture,
                AgendaNames.Pending(found.PendingOutboundCount, culture));
        FoundText = UiStrings.Setup.Get("Found_Badge", culture);
        _isSelected = IsFound;
    }

    public ModuleId Module { get; }
    public string Name { get; }
    public string Detail { get; }
    public bool IsFound { get; }
    public string FoundText { get; }
    public bool IsInbound { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                _changed();
            }
        }
    }
}

public static class AgendaNames
{
    public static string Name(ModuleId module, CultureInfo culture) =>
        UiStrings.Setup.Get("Agenda_" + module, culture);

    /// <summary>Human count of unprocessed exports, with plural forms.</summary>
    public static string Pending(int count, CultureInfo culture)
    {
        var key = count switch
        {
            0 => "Found_Pending_None",
            1 => "Found_Pending_One",
            _ when StateFormat.IsSlovak(culture) && count is >= 2 and <= 4 => "Found_Pending_Few",
            _ => "Found_Pending_Many",
        };
        return UiStrings.Setup.Format(key, culture, count);
    }
}
