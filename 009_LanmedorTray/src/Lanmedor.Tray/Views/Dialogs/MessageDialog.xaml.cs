namespace Lanmedor.Tray.Views.Dialogs;

using System.Windows.Controls;

/// <summary>
/// Code-behind for the generic message dialog (DataTemplate only, no logic).
/// </summary>
internal sealed partial class MessageDialog : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="MessageDialog"/> class.
	/// </summary>
	public MessageDialog()
	{
		this.InitializeComponent();
	}
}
