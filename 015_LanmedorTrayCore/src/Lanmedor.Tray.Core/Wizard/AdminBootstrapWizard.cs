/*
 * Runs the elevated administrator-access flow as a fixed sequence of screens. The first screen
 * offers a choice of mode built from the current access state. Then come a UAC notice and a
 * summary, and one helper run with the chosen mode. The run's exit code becomes the result screen.
 * The chosen mode is not carried in a field: each step reads it back from the wizard's History.
 * The summary becomes a confirm-tick screen only for a take-over while the policy is unusable.
 */
using System.Globalization;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>The administrator access path: add oneself, take over the
/// administrator group, or restore the last-known-good policy, each through
/// one elevated helper run (one UAC).</summary>
public sealed class AdminBootstrapWizard : GuidedWizard
{
    public AdminBootstrapWizard(ShellContext context)
        : base(context, "W11_Title") { }

    /// <summary>
    /// Options follow the access state. With a usable policy and no configured admin group, only
    /// add-self is offered and preselected. With an unusable policy, take-over and
    /// restore-last-good are both offered and restore-last-good is preselected.
    /// </summary>
    protected override Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        TrayAccess access = Context.State.Access;
        var options = new List<WizardOption>();
        if (access.PolicyUsable)
        {
            options.Add(Option("add-self", "W11_AddSelf"));
        }
        if (access.AdminGroupConfigured || !access.PolicyUsable)
        {
            options.Add(Option("take-over", "W11_TakeOver"));
        }
        if (!access.PolicyUsable)
        {
            options.Add(Option("restore-last-good", "W11_Restore"));
        }
        return Task.FromResult(Choice(
            "mode",
            "W11_Mode_Title",
            T("W11_Mode_Text"),
            access.PolicyUsable ? "add-self" : "restore-last-good",
            options.ToArray()));
    }

    protected override async Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        // Falls back to add-self when History holds no "mode" screen or no selection.
        string mode = History.FirstOrDefault(s => s.Id == "mode")?.SelectedId ?? "add-self";
        switch (current.Id)
        {
            case "mode":
                return new GuidedStep.Show(Info(
                    "uac",
                    "W11_Uac_Title",
                    T("W11_Uac_Text")));
            case "uac":
                // The string key is built from the mode id, so the take-over mode reads
                // "W11_Summary_take-over".
                string summary = T("W11_Summary_" + mode);
                // Only a take-over while the policy is unusable needs the extra tick. Both summary
                // ids lead to the same helper run below.
                return !Context.State.Access.PolicyUsable && mode == "take-over"
                    ? new GuidedStep.Show(new WizardScreen("summary.tick", WizardScreenKind.Tick, T("W11_Summary_Title"))
                    {
                        Text = summary,
                        TickLabel = T("W11_Widening_Tick"),
                        NextLabel = T("W11_Continue"),
                    })
                    : new GuidedStep.Show(new WizardScreen("summary.fixed", WizardScreenKind.Info, T("W11_Summary_Title"))
                    {
                        Text = summary,
                        NextLabel = T("W11_Continue"),
                    });
            case "summary.fixed":
            case "summary.tick":
                // A null exit code is possible and is handled by ExitText. ConfigureAwait(true)
                // resumes on the captured synchronization context before the result screen is
                // built.
                int? exit = await Context.AccessUi.Helper
                    .RunAsync(mode, cancellationToken)
                    .ConfigureAwait(true);
                return new GuidedStep.Show(new WizardScreen(
                    "result",
                    WizardScreenKind.Result,
                    T(exit == 0 ? "Wiz_Result_Title" : "Wiz_Refused_Title"))
                {
                    Text = ExitText(exit, Culture),
                });
            // Any screen after the result, including "result" itself, ends the wizard.
            default:
                return new GuidedStep.Finish();
        }
    }

    public static string ExitText(int? exit, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // A null exit code shares the not-elevated reason with code 10. Codes 13 and 10 reuse
        // state reasons rather than wizard strings. Unlisted codes fall to the generic text.
        return exit switch
        {
            0 => UiStrings.Wizards.Get("W11_Exit_Done", culture),
            null or 10 => StateFormat.Reason("bootstrap_not_elevated", culture),
            11 => UiStrings.Wizards.Get("W11_Exit_Unreachable", culture),
            12 => UiStrings.Wizards.Get("W11_Exit_Refused", culture),
            13 => StateFormat.Reason("access_change_conflict", culture),
            _ => UiStrings.Wizards.Get("W11_Exit_Other", culture),
        };
    }
}
