namespace Lanmedor.Tray.Views.Dialogs;

using System.Windows.Controls;

/// <summary>
/// Code-behind for the edit-modules dialog (DataTemplate only).
/// </summary>
internal sealed partial class EditModulesDialog : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="EditModulesDialog"/> class.
	/// </summary>
	public EditModulesDialog()
	{
		this.InitializeComponent();
	}
}
