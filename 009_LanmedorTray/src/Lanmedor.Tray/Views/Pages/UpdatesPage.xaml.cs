namespace Lanmedor.Tray.Views.Pages;

using System.Windows.Controls;

/// <summary>
/// Updates page.
/// </summary>
internal sealed partial class UpdatesPage : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="UpdatesPage"/> class.
	/// </summary>
	public UpdatesPage()
	{
		this.InitializeComponent();
	}
}
