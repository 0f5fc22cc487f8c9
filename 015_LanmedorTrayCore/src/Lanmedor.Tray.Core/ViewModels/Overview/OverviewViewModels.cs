// Tone is of text, never a color: every one of these reaches a screen reader,
// and a color the text does not say is information that does not exist there.

using System.Windows.Input;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.ViewModels.Companies;

namespace Lanmedor.Tray.Core.ViewModels.Overview;

/// <summary>A notice on the overview, with an optional action and dismissal.</summary>
public sealed record OverviewNotice(
    StatusTone Tone,
    string Title,
    string? Text,
    string? ActionLabel = null,
    ICommand? Action = null,
    ICommand? Dismiss = null)
{
    /// <summary>
    /// An empty Text counts as no text, the same as null.
    /// </summary>
    public bool HasText => !string.IsNullOrEmpty(Text);

    /// <summary>
    /// Only Action decides this; an ActionLabel without an Action gives no action.
    /// </summary>
    public bool HasAction => Action is not null;

    public bool CanDismiss => Dismiss is not null;

    /// <summary>
    /// Set by initializer rather than the constructor, yet still part of record equality, as is
    /// Code.
    /// </summary>
    public string? CompanyId { get; init; }

    public string? Code { get; init; }
}

/// <summary>One metric tile: a label, its value and a caption with its tone.</summary>
public sealed record OverviewMetric(
    string Label,
    string Value,
    string Caption,
    StatusTone CaptionTone = StatusTone.Neutral);

/// <summary>One company as the overview lists it.</summary>
public sealed record OverviewCompanyRow(
    string CompanyId,
    string ModeText,
    bool IsSandbox,
    string Detail,
    ToneText Outbound,
    ToneText Inbound);
