using System.Windows.Controls;

namespace Lanmedor.Tray.Views.Pages;

/// <summary>
/// The About page; its read-only rows carry no behavior.
/// </summary>
internal sealed partial class AboutPage : UserControl
{
    public AboutPage()
    {
        // Builds the rows declared in XAML; runs before anything reads named elements.
        InitializeComponent();
    }
}
