namespace Lanmedor.Tray.Views.Pages;

using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using static Lanmedor.Tray.Core.UiStrings;
using Lanmedor.Tray.Core.ViewModels.Pages;

/// <summary>
/// Routing page with the managed folder picker.
/// </summary>
internal sealed partial class RoutingPage : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="RoutingPage"/> class.
	/// </summary>
	public RoutingPage()
	{
		this.InitializeComponent();
	}

	private void OnChangeRoot(object sender, RoutedEventArgs e)
	{
		if (this.DataContext is not RoutingPageViewModel vm)
		{
			return;
		}

		OpenFolderDialog dialog = new()
			{
				Title = PagesC.Get("Routing_PickerTitle", vm.Context.Culture),
				Multiselect = false,
			};
		if (dialog.ShowDialog(Window.GetWindow(this)) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
		{
			vm.ChooseRoot(dialog.FolderName);
		}
	}
}
