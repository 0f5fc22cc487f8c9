namespace Lanmedor.Tray.Views.Pages;

using System.Windows.Controls;

/// <summary>
/// Companies page.
/// </summary>
internal sealed partial class CompaniesPage : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CompaniesPage"/> class.
	/// </summary>
	public CompaniesPage()
	{
		this.InitializeComponent();
	}
}
