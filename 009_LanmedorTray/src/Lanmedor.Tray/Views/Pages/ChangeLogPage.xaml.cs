namespace Lanmedor.Tray.Views.Pages;

using System.Windows.Controls;

/// <summary>
/// Change log page.
/// </summary>
internal sealed partial class ChangeLogPage : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ChangeLogPage"/> class.
	/// </summary>
	public ChangeLogPage()
	{
		this.InitializeComponent();
	}
}
