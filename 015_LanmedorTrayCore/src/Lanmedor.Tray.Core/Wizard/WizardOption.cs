using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// One named choice on a wizard screen — a document type, the expiry decision, a delivery target — where a
/// choice screen carries a list of these rather than a number to type (Addon-35, Addon-36).
/// </summary>
public sealed class WizardOption : ObservableObject
{
    private bool _isSelected;

    public WizardOption(string id, string label, string? consequence = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(label);
        Id = id;
        Label = label;
        Consequence = consequence;
    }

    /// <summary>
    /// The programmatic decision value — "invoice_issued", "expiry_keep", "key_email" — decoupled from
    /// the prose under Addon-36.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// The row's own displayed name.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// The plain-language consequence under the name, when the screen carries one.
    /// </summary>
    public string? Consequence { get; }

    /// <summary>
    /// Whether the row carries a consequence worth showing.
    /// </summary>
    public bool HasConsequence => !string.IsNullOrEmpty(Consequence);

    /// <summary>
    /// Whether this option is the screen's chosen decision.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value) && value)
                Selected?.Invoke(this, EventArgs.Empty);
        }
    }

    internal event EventHandler? Selected;
}
