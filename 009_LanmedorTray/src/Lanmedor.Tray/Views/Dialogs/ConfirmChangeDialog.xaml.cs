namespace Lanmedor.Tray.Views.Dialogs;

using System.Windows.Controls;

/// <summary>
/// Code-behind for the generic confirmation dialog (DataTemplate only).
/// </summary>
internal sealed partial class ConfirmChangeDialog : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ConfirmChangeDialog"/> class.
	/// </summary>
	public ConfirmChangeDialog()
	{
		this.InitializeComponent();
	}
}
