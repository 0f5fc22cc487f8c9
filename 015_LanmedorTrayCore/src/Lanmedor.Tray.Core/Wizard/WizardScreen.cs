using System.Linq;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// One screen of a dialog, whatever its shape — a choice, a text entry, the stamped result of a mode
/// change, an access list, a tick — so every dialog draws with the same <c>DataTemplate</c> set instead of a
/// per-dialog window (Addon-35).
/// </summary>
/// <remarks>
/// This is the seam between the running wizards (<see cref="Wizards.TrayWizards"/>) and the dialog the UI
/// host shows: a dialog ends by handing the host what the user decided, and the host never learns which
/// dialog asked.
/// </remarks>
public sealed class WizardScreen : ObservableObject
{
    private readonly IReadOnlyList<WizardOption> _options = [];
    private bool _ticked;
    private string _textValue = string.Empty;

    /// <summary>
    /// The length cap for a text screen's entry.
    /// </summary>
    public int MaxLength { get; init; } = 200;

    public WizardScreen(string id, WizardScreenKind kind, string title)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(title);
        Id = id;
        Kind = kind;
        Title = title;
    }

    /// <summary>
    /// The dialog's own identity, decoupled from the displayed prose so a Slovak sentence can change
    /// without renaming the host's branch (Addon-36).
    /// </summary>
    public string Id { get; }

    public WizardScreenKind Kind { get; }

    /// <summary>
    /// The screen's one-line statement of what it decides.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// What the screen says — a greeting's wording, a result's consequence, a choice's own question.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>
    /// Further plain-language lines the screen shows.
    /// </summary>
    public IReadOnlyList<string> Lines { get; init; } = [];

    /// <summary>
    /// The choices a <see cref="WizardScreenKind.Choice"/> screen offers — no default built in (Addon-35 §7).
    /// </summary>
    public IReadOnlyList<WizardOption> Options
    {
        get => _options;
        init
        {
            _options = value ?? [];
            foreach (var option in _options)
                option.Selected += OnOptionSelected;
        }
    }

    /// <summary>
    /// Pre-selects a screen's own recommended option — a default a dialog opts into (Addon-35 §7).
    /// </summary>
    public WizardScreen WithDefault(string id)
    {
        foreach (var option in _options)
            option.IsSelected = string.Equals(option.Id, id, StringComparison.Ordinal);

        return this;
    }

    /// <summary>
    /// The chosen option, once the user makes one.
    /// </summary>
    public WizardOption? Selected => _options.FirstOrDefault(o => o.IsSelected);

    /// <summary>
    /// The chosen option's programmatic id, where one applies.
    /// </summary>
    public string? SelectedId => Selected?.Id;

    /// <summary>
    /// The access-list picker a <see cref="WizardScreenKind.Accounts"/> screen shows (Addon-35 §4).
    /// </summary>
    public AccountPickerViewModel? Picker { get; init; }

    /// <summary>
    /// A text screen's entry.
    /// </summary>
    public string TextValue
    {
        get => _textValue;
        set
        {
            if (SetProperty(ref _textValue, value ?? string.Empty))
                OnPropertyChanged(nameof(CanProceed));
        }
    }

    /// <summary>
    /// What the tick box on a <see cref="WizardScreenKind.Tick"/> screen asks.
    /// </summary>
    public string? TickLabel { get; init; }

    /// <summary>
    /// Whether the screen's tick is set.
    /// </summary>
    public bool Ticked
    {
        get => _ticked;
        set
        {
            if (SetProperty(ref _ticked, value))
                OnPropertyChanged(nameof(CanProceed));
        }
    }

    /// <summary>
    /// Text the screen puts on the clipboard with its own Copy button.
    /// </summary>
    public string? CopyText { get; init; }

    /// <summary>
    /// Whether the screen carries something worth copying.
    /// </summary>
    public bool HasCopyText => !string.IsNullOrEmpty(CopyText);

    /// <summary>
    /// The primary button's own label, from the screen rather than a dialog-wide constant.
    /// </summary>
    public string? NextLabel { get; init; }

    /// <summary>
    /// An opaque error code for the screen's own <c>d39.wizard.details</c> link, where the screen carries one.
    /// </summary>
    public string? DetailsCode { get; init; }

    public bool IsChoice => Kind == WizardScreenKind.Choice;
    public bool IsAccounts => Kind == WizardScreenKind.Accounts;
    public bool IsText => Kind == WizardScreenKind.Text;
    public bool IsTick => Kind == WizardScreenKind.Tick;
    public bool IsSummary => Kind == WizardScreenKind.Summary;
    public bool IsResult => Kind == WizardScreenKind.Result;

    public bool HasLines => Lines.Count > 0;
    public bool HasText => !string.IsNullOrEmpty(Text);

    /// <summary>
    /// Whether a screen has what its kind needs before "Next" is meaningful.
    /// </summary>
    public bool CanProceed => Kind switch
    {
        WizardScreenKind.Choice => Selected is not null,
        WizardScreenKind.Accounts => Picker is { HasSelection: true },
        WizardScreenKind.Text => TextValue.Length <= MaxLength
                                 && !TextValue.Any(char.IsControl),
        WizardScreenKind.Tick => Ticked,
        _ => true
    };

    /// <summary>
    /// The number of decisions the screen carries: one for a choice, access, text or tick screen, none
    /// otherwise.
    /// </summary>
    public int DecisionCount => Kind switch
    {
        WizardScreenKind.Choice or WizardScreenKind.Accounts or WizardScreenKind.Text or WizardScreenKind.Tick => 1,
        _ => 0
    };

    private void OnOptionSelected(object? sender, EventArgs e)
    {
        // A screen has one chosen decision, so choosing one clears the rest — a radio group a host with no
        // native radio group still gets right.
        foreach (var option in _options.Where(o => !ReferenceEquals(o, sender)))
            option.IsSelected = false;

        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(SelectedId));
        OnPropertyChanged(nameof(CanProceed));
    }

    internal void PickerChanged() => OnPropertyChanged(nameof(CanProceed));
}
