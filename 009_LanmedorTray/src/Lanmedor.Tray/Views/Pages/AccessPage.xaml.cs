namespace Lanmedor.Tray.Views.Pages;

using System.Windows.Controls;

/// <summary>
/// Access page.
/// </summary>
internal sealed partial class AccessPage : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="AccessPage"/> class.
	/// </summary>
	public AccessPage()
	{
		this.InitializeComponent();
	}
}
