namespace Lanmedor.Tray.Views.Dialogs;

using System.Windows.Controls;

/// <summary>
/// DataTemplate host for the shared modules editor. No logic lives here.
/// </summary>
internal sealed partial class ModulesEditorView : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ModulesEditorView"/> class.
	/// </summary>
	public ModulesEditorView()
	{
		this.InitializeComponent();
	}
}
