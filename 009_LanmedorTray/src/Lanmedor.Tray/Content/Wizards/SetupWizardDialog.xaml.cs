/*
 * Hosts the setup detection wizard and adds a browse handler that shows the native folder picker,
 * owned by this control's window, and passes the chosen folder to the bound view model.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Lanmedor.Tray.Core.ViewModels.Setup;

namespace Lanmedor.Tray.Views.Setup;

/// <summary>Renders the setup detection wizard.</summary>
internal sealed partial class SetupWizardDialog : UserControl
{
    public SetupWizardDialog()
    {
        InitializeComponent();
    }

    /// <summary>Lets the user pick the root folder with the native folder dialog.</summary>
    private void OnBrowse(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not SetupWizardDialogViewModel vm)
        {
            return;
        }

        // The picker title comes from the setup string table in the default UI culture, or the
        // current one when no default is set.
        var dialog = new OpenFolderDialog
        {
            Title = global::Lanmedor.Tray.Core.UiStrings.Setup.Get("Setup_PickerTitle", CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture),
            Multiselect = false,
        };
        // A cancelled dialog or a blank folder name leaves the view model untouched.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            vm.ChooseRoot(dialog.FolderName);
        }
    }
}
