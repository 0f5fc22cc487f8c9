/*
 * Offers a yes/no choice for starting the program machine-wide and preselects the answer from the
 * loaded policy. On confirmation it hands back a deferred IPC call that proposes the new setting.
 * If the user picks the value already in force, nothing is proposed: the wizard stays on the
 * screen and shows a neutral notice.
 */
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>Für alle Beschäftigten (HKLM) gestartet werden.</summary>
public sealed class MachineAutostartWizard : AccessWizardBase
{
    public MachineAutostartWizard(ShellContext context)
        : base(context, "W5_Title")
    {
    }

    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        // The policy is loaded first so that MachineAutostart reflects the stored value. An unset
        // value counts as false, so "no" is preselected.
        await LoadPolicyAsync(cancellationToken).ConfigureAwait(true);
        return Choice("mode", "W5_Mode_Title", T("W5_Mode_Text"),
            MachineAutostart.GetValueOrDefault() ? "yes" : "no",
            Option("no", "W5_Mode_No"), Option("yes", "W5_Mode_Yes"));
    }

    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        // Any screen other than "mode" ends the wizard.
        if (current.Id != "mode")
        {
            return Task.FromResult<GuidedStep>(new GuidedStep.Finish());
        }
        bool want = current.SelectedId == "yes";
        // For example, if the value is unset and the user picks "no", both sides are false and the
        // wizard stays on the screen.
        if (MachineAutostart.GetValueOrDefault() == want)
        {
            return Task.FromResult<GuidedStep>(new GuidedStep.Stay(new InfoBarItem(StatusTone.Neutral,
                T("Wiz_NothingChanges"))));
        }
        var request = new ProposeMachineAutostartRequest(want);
        // The lambda captures the request, so the IPC call runs only when the Propose step is
        // carried out.
        return Task.FromResult<GuidedStep>(new GuidedStep.Propose(
            (client, ct) => client.ProposeMachineAutostartAsync(request, ct), T("W5_Result")));
    }
}
