namespace Lanmedor.Tray.Views.Pages;

using System.Windows.Controls;

/// <summary>
/// Settings page.
/// </summary>
internal sealed partial class SettingsPage : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SettingsPage"/> class.
	/// </summary>
	public SettingsPage()
	{
		this.InitializeComponent();
	}
}
