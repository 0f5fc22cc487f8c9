using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Setup;

namespace Lanmedor.Tray.Core.ViewModels.Overview;

/// <summary>
/// One row of the setup checklist, ready to bind: number, title, text, the action's label
/// and command, and the item's state.
/// </summary>
public sealed record SetupChecklistRow(
    SetupChecklistItem Item,
    string Number,
    string Title,
    string Text,
    string ActionLabel,
    AsyncRelayCommand Action)
{
    public bool IsDone => Item.IsDone;

    /// <summary>
    /// Derived from Item on each read; the record stores no state of its own.
    /// </summary>
    public bool IsCurrent => Item.State == SetupItemState.Current;
}
