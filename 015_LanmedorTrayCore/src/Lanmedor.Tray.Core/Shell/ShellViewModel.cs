using System.Windows.Input;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.ViewModels.Pages;
using Lanmedor.Tray.Core.ViewModels.Setup;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// What the main window and the flyout bind: the navigator, the dialog host and the shared
/// context. It gives the navigator its pages and the setup coordinator its wizard, and prompts
/// for setup while setup is incomplete.
/// </summary>
public sealed class ShellViewModel
{
    private readonly IShellHost _host;

    /// <param name="context">The shell's services; its <see cref="ShellContext.Navigation"/> and <see cref="ShellContext.Dialogs"/> are <paramref name="navigator"/> and <paramref name="dialogs"/>.</param>
    public ShellViewModel(ShellContext context, ShellNavigator navigator, DialogService dialogs, IShellHost host)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(host);
        Context = context;
        Navigator = navigator;
        Dialogs = dialogs;
        _host = host;
        navigator.Attach(id => PageRegistry.Create(id, context));
        context.Setup.Attach(OpenSetupAsync);
        AddCompanyCommand = context.Writes.Command(AddCompanyAsync, context.Faults);
        context.State.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Services.ServiceStateSource.Overall))
            {
                _ = PromptSetupAsync();
            }
        };
    }

    public ShellContext Context { get; }

    public ShellNavigator Navigator { get; }

    public DialogService Dialogs { get; }

    /// <summary>Opens the window on the Companies page and starts adding a company there.</summary>
    public ICommand AddCompanyCommand { get; }

    /// <summary>The window was shown for the first time: a first run with setup incomplete opens the setup wizard.</summary>
    public void MainWindowShown() => _ = new AsyncRelayCommand(async ct =>
    {
        var flags = await Context.FirstRun.LoadAsync(ct).ConfigureAwait(true);
        if (!flags.SetupCompleted && Context.State.Overall.SetupIncomplete && Context.Writes.CanManage)
        {
            await Context.Setup.OpenAsync(SetupWizardStart.Resume, ct).ConfigureAwait(true);
        }
    }, Context.Faults).ExecuteAsync();

    private async Task AddCompanyAsync(CancellationToken cancellationToken)
    {
        _host.ShowMainWindow();
        await Navigator.NavigateAsync(PageId.Companies, cancellationToken).ConfigureAwait(true);
        await ((CompaniesPageViewModel)Navigator.Page(PageId.Companies)).StartAddCompanyAsync(cancellationToken).ConfigureAwait(true);
    }

    private async Task OpenSetupAsync(SetupWizardStart start, CancellationToken cancellationToken)
    {
        _host.ShowMainWindow();
        var wizard = new SetupWizardDialogViewModel(Context, start);
        if (await Dialogs.ShowAsync(wizard, cancellationToken).ConfigureAwait(true) == true && wizard.Finished)
        {
            var flags = await Context.FirstRun.LoadAsync(cancellationToken).ConfigureAwait(true);
            await Context.FirstRun.SaveAsync(flags with { SetupCompleted = true }, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>Once per installation, while setup is incomplete, a toast points at the setup (the latch is <see cref="FirstRunFlags.SetupPromptShown"/>).</summary>
    private Task PromptSetupAsync() => new AsyncRelayCommand(async ct =>
    {
        if (!Context.State.Overall.SetupIncomplete || !Context.Writes.CanManage)
        {
            return;
        }

        var flags = await Context.FirstRun.LoadAsync(ct).ConfigureAwait(true);
        if (flags.SetupPromptShown || flags.SetupCompleted)
        {
            return;
        }

        await Context.FirstRun.SaveAsync(flags with { SetupPromptShown = true }, ct).ConfigureAwait(true);
        Context.Toasts.ShowSetupPrompt(
            UiStrings.Setup.Get("Prompt_Title", Context.Culture), UiStrings.Setup.Get("Prompt_Text", Context.Culture));
    }, Context.Faults).ExecuteAsync();
}
