namespace Lanmedor.Tray.Views.Dialogs;

using System.Windows.Controls;

/// <summary>
/// DataTemplate host for the shared routing editor. No logic lives here.
/// </summary>
internal sealed partial class RoutingEditorView : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="RoutingEditorView"/> class.
	/// </summary>
	public RoutingEditorView()
	{
		this.InitializeComponent();
	}
}
