namespace Lanmedor.Tray.Views.Dialogs;

using System.Windows.Controls;

/// <summary>
/// Read-only step indicator; no code-behind logic.
/// </summary>
internal sealed partial class StepIndicator : UserControl
{
	/// <summary>
	/// Initializes a new instance of the <see cref="StepIndicator"/> class.
	/// </summary>
	public StepIndicator()
	{
		this.InitializeComponent();
	}
}
