using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using System.Threading;
using System.Threading.Tasks;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// What the shared Guided Setup wizard does next — the wizard-flow half of the Screen model. Each step
/// is a piece of data; the one wizard window dispatches on it. <see cref="Show"/> renders a Screen;
/// <see cref="Propose"/> sends a Guided Action to Access for review, <see cref="Finish"/> records that setup is complete
/// and advances; <see cref="Stay"/> keeps the current choices with a message.
/// </summary>
public abstract record GuidedStep
{
	/// <summary>Display the given Screen.</summary>
	public sealed record Show(WizardScreen Screen) : GuidedStep;

	/// <summary>
	/// Send a Guided Action to the installed Access for review. Access updates the saved settings after the
	/// user approves it, so Tray never applies the change itself. On <c>Approved</c>, shows
	/// <see cref="ResultText"/> then advances; otherwise shows Access's reason, or the connection requirement.
	/// </summary>
	public sealed record Propose(
		System.Func<IAccessClient, CancellationToken, Task<ProposeChangeResult>> Call,
		string ResultText) : GuidedStep;

	/// <summary>Record that setup is complete and advance to the next step.</summary>
	public sealed record Finish() : GuidedStep;

	/// <summary>Keep the current choices, showing <see cref="Message"/> on the current Screen.</summary>
	public sealed record Stay(InfoBarItem Message) : GuidedStep;
}
