/*
 * Lets an administrator choose whether settings can be changed by every interactive user or only
 * by administrators, then proposes the document with WriteAccess changed. The wizard closes early
 * on a multi-session host, which is checked both from the shell state and from the loaded policy.
 * It also closes early when the current user cannot administer. Choosing administrators while the
 * document has no admin group SID leads to a closing screen instead of a proposal.
 */
using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>Wer darf Einstellungen ändern: alle angemeldeten Nutzer oder nur Administratoren.</summary>
public sealed class WriteAccessWizard : AccessWizardBase
{
    public WriteAccessWizard(ShellContext context)
        : base(context, "W4_Title")
    {
    }

    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        // Checked before any policy read, so the wizard can close without touching the document.
        if (Context.State.Access.MultiSessionHost)
        {
            return Closing("multi", "W4_Title", T("W4_MultiSession"));
        }
        if (!Context.Writes.CanAdminister)
        {
            return Closing("notAdmin", "W4_Title", T("W4_OnlyAdmins"));
        }
        // Einmal lesen; der Mehrbenutzer-Entscheid beweist sich an dem Dokument, das gleich gespeichert würde.
        await LoadPolicyAsync(cancellationToken).ConfigureAwait(true);
        if (MultiSession)
        {
            return Closing("multi", "W4_Title", T("W4_MultiSession"));
        }
        if (Policy.Exists && !Policy.Usable)
        {
            return UnusableScreen();
        }
        // "admins" is preselected only when WriteAccess is Admins. Any other value, including
        // unset, shows "interactive".
        return Choice("mode", "W4_Mode_Title", T("W4_Mode_Text"),
            Document.WriteAccess is AccessWriteMode.Admins ? "admins" : "interactive",
            Option("interactive", "W4_Mode_Everyone"), Option("admins", "W4_Mode_Admins"));
    }

    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        // The "admins" guard must come before the general "mode" arm, or a document with no admin
        // group SID would be proposed anyway. Any screen other than "mode" finishes the wizard.
        GuidedStep next = current.Id switch
        {
            "mode" when current.SelectedId == "admins" && Document.AdminGroupSid is null =>
                new GuidedStep.Show(Closing("needAdmins", "W4_NeedAdmins_Title", T("W4_NeedAdmins_Text"))),
            "mode" => ProposeDocument(Document with
            {
                WriteAccess = current.SelectedId == "admins" ? AccessWriteMode.Admins : AccessWriteMode.Interactive
            }, null, "W4_Result"),
            _ => new GuidedStep.Finish()
        };
        return Task.FromResult(next);
    }
}
