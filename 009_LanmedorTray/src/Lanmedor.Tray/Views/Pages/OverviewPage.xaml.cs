namespace Lanmedor.Tray.Views.Pages;

using System.Windows.Controls;

/// <summary>
/// Overview page.
/// </summary>
internal sealed partial class OverviewPage : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="OverviewPage"/> class.
	/// </summary>
	public OverviewPage()
	{
		this.InitializeComponent();
	}
}
