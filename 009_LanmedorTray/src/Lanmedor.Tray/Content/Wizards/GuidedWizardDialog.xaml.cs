/*
 * Hosts a guided-wizard screen whose only code-behind is printing: it takes the current screen's
 * copyable text from the bound wizard and prints it on a printer the user picks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Lanmedor.Tray.Core.Wizard;

namespace Lanmedor.Tray.Views.Wizards;

/// <summary>Renders a guided-wizard screen.</summary>
internal sealed partial class GuidedWizardDialog : UserControl
{
    public GuidedWizardDialog()
    {
        InitializeComponent();
    }

    /// <summary>Prints the current screen's copyable text.</summary>
    private void OnPrint(object sender, RoutedEventArgs e)
    {
        // Nothing prints when the data context isn't a wizard or the current screen has no
        // copyable text.
        if (DataContext is not GuidedWizard wizard || wizard.Current?.CopyText is not { } text)
        {
            return;
        }

        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // One monospaced paragraph, with its column as wide as the printable area so the text
        // stays in a single column.
        var document = new FlowDocument(new Paragraph(new Run(text)))
        {
            PagePadding = new Thickness(48),
            ColumnWidth = dialog.PrintableAreaWidth,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
        };
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, wizard.Title);
    }
}
