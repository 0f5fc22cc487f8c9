using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>One informational row shown in a dialog: a tone, a title, an optional message and an optional action (its label key and what it runs).</summary>
public sealed record InfoBarItem(StatusTone Tone, string Title, string? Text = null, string? ActionKey = null, Func<CancellationToken, Task>? Action = null)
{
    /// <summary><see langword="null"/> and empty read alike, so the view need not restate the test.</summary>
    public bool HasText { get => !string.IsNullOrEmpty(Text); }
}
