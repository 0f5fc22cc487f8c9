using System.Windows.Input;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>One informational row shown in a dialog: a tone, a title, an optional message and an optional action (its label key and what it runs).</summary>
public sealed record InfoBarItem(StatusTone Tone, string Title, string? Text = null, string? ActionKey = null, Func<CancellationToken, Task>? Action = null)
{
    /// <summary><see langword="null"/> and empty read alike, so the view need not restate the test.</summary>
    public bool HasText { get => !string.IsNullOrEmpty(Text); }

    /// <summary>Whether the row offers its action (a button labelled by <see cref="ActionKey"/>).</summary>
    public bool HasAction { get => !string.IsNullOrEmpty(ActionKey); }

    /// <summary>Runs <see cref="Action"/>; a fault reaches the window's unhandled-fault path.</summary>
    public ICommand ActionCommand => new RelayCommand(async () =>
    {
        if (Action is { } run)
        {
            await run(CancellationToken.None).ConfigureAwait(true);
        }
    });
}
