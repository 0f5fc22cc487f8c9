/*
 * Shows a title and optional text with a single Close button whose label comes from the given
 * culture and which closes with true.
 */
using System.Globalization;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.ViewModels.Dialogs;

/// <summary>A plain message with one button that closes it.</summary>
public sealed class MessageDialogViewModel : DialogViewModel
{
    public MessageDialogViewModel(string title, string? text, CultureInfo culture)
    {
        ArgumentException.ThrowIfNullOrEmpty(title);
        ArgumentNullException.ThrowIfNull(culture);

        Title = title;
        Text = text;
        CloseLabel = UiStrings.PagesB.Get("Dialog_Close", culture);
        CloseCommand = new RelayCommand(() => Close(true));
    }

    public string Title { get; }

    public string? Text { get; }

    /// <summary>
    /// Lets the view hide the text area when the text is null or empty.
    /// </summary>
    public bool HasText => !string.IsNullOrEmpty(Text);

    public string CloseLabel { get; }

    public RelayCommand CloseCommand { get; }
}
