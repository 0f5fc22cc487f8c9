namespace Lanmedor.Tray.Views.Dialogs;

using System.Linq;
using System.Reflection;
using System.Windows;
using Lanmedor.Tray.Core.Shell;
using static Lanmedor.Tray.Core.UiStrings;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Pages;
using Lanmedor.Tray.Core.ViewModels.Routing;
using Lanmedor.Tray.Core.ViewModels.Setup;
using Lanmedor.Tray.Views.Routing;
using Lanmedor.Tray.Views.Setup;
using Lanmedor.Tray.Views.Wizards;

/// <summary>
/// Maps a dialog view model to its concrete UI element. Resolution is keyed on the dialog type
/// (assembly reflection for the guided wizards). Every view created here gets its dialog as
/// the DataContext. The registry is built once.
/// </summary>
internal static class DialogViews
{
	private static readonly Dictionary<Type, Func<FrameworkElement>> Views = Build();

	/// <summary>
	/// Creates the view for a presented dialog with the dialog as its DataContext.
	/// </summary>
	/// <param name="dialog">The dialog to host.</param>
	/// <returns>A fresh view bound to the dialog.</returns>
	public static FrameworkElement Create(DialogViewModel dialog)
	{
		ArgumentNullException.ThrowIfNull(dialog);

		if (!Views.TryGetValue(dialog.GetType(), out Func<FrameworkElement>? factory))
		{
			throw new InvalidOperationException(
				"No view is registered for the dialog " + dialog.GetType().Name + ".");
		}

		FrameworkElement view = factory();
		view.DataContext = dialog;

		return view;
	}

	private static Dictionary<Type, Func<FrameworkElement>> Build()
	{
		Dictionary<Type, Func<FrameworkElement>> views = new();

		Type message = typeof(MessageDialogViewModel);
		views[message] = () => new MessageDialog();

		RegisterLaneB(views);
		RegisterLaneC(views);
		RegisterAccess(views);

		return views;
	}

	/// <summary>
	/// Registers the change/company/setup/key/modules dialog views.
	/// </summary>
	/// <param name="views">Registry.</param>
	private static void RegisterLaneB(Dictionary<Type, Func<FrameworkElement>> views)
	{
		ArgumentNullException.ThrowIfNull(views);

		Type confirm = typeof(ConfirmChangeDialogViewModel);
		views[confirm] = static () => new ConfirmChangeDialog();

		Type addCompany = typeof(AddCompanyDialogViewModel);
		views[addCompany] = static () => new AddCompanyDialog();

		Type setupWizard = typeof(SetupWizardDialogViewModel);
		views[setupWizard] = static () => new SetupWizardDialog();

		Type companyKey = typeof(CompanyKeyDialogViewModel);
		views[companyKey] = static () => new CompanyKeyDialog();

		Type editModules = typeof(EditModulesDialogViewModel);
		views[editModules] = static () => new EditModulesDialog();
	}

	/// <summary>
	/// Registers the routing views.
	/// </summary>
	/// <param name="views">Registry.</param>
	private static void RegisterLaneC(Dictionary<Type, Func<FrameworkElement>> views)
	{
		ArgumentNullException.ThrowIfNull(views);

		Type ruleDialog = typeof(RoutingRuleDialogViewModel);
		views[ruleDialog] = static () => new RoutingRuleDialog();
	}

	/// <summary>
	/// Registers every assembly-discovered guided wizard to the shared wizard view and the
	/// authorization-audit view.
	/// </summary>
	/// <param name="views">Registry.</param>
	private static void RegisterAccess(Dictionary<Type, Func<FrameworkElement>> views)
	{
		ArgumentNullException.ThrowIfNull(views);

		Type wizardBase = typeof(Core.Wizard.GuidedWizard);
		Assembly assembly = wizardBase.Assembly;
		Func<FrameworkElement> wizardFactory = static () => new GuidedWizardDialog();
		IEnumerable<Type> wizards = assembly.GetTypes()
			.Where(t => !t.IsAbstract && wizardBase.IsAssignableFrom(t));
		foreach (Type wizardType in wizards)
		{
			views[wizardType] = wizardFactory;
		}

		Type auditDialog = typeof(AuthorizationAuditViewModel);
		views[auditDialog] = static () => new AuthorizationAuditDialog();
	}
}
