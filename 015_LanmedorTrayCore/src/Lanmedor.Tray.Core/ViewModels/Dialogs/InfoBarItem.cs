using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>One informational row shown in a dialog: a tone, a title and an optional message.</summary>
public sealed record InfoBarItem(StatusTone Tone, string Title, string? Text = null)
{
    /// <summary><see langword="null"/> and empty read alike, so the view need not restate the test.</summary>
    public bool HasText { get => !string.IsNullOrEmpty(Text); }
}
