/*
 * Two one-screen informational wizards. Each builds its single info screen in FirstScreenAsync,
 * and any Next finishes it. One shows the tray executable path for the user to copy. The other
 * lists recovery steps and cached administrator contact lines for when the service cannot be
 * reached.
 */
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>The per-user remote app: shows the invariant tray executable path,
/// with copy text for the user.</summary>
public sealed class RemoteAppInfo : GuidedWizard
{
    public RemoteAppInfo(ShellContext context)
        : base(context, "W12_Title_Invariant") { }

    protected override Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        // The same path appears in a formatted line and as CopyText, so the copied text is the
        // bare path.
        string path = Context.AccessUi.Identity.TrayExecutablePath;
        return Task.FromResult(new WizardScreen("info", WizardScreenKind.Info, T("W12_Title_Invariant"))
        {
            Text = T("W12_Text"),
            Lines = new[] { F("W12_Path_Invariant", path), T("W12_NoArguments"), T("W12_RunKey") },
            CopyText = path,
            NextLabel = T("Wiz_Done"),
        });
    }

    /// <summary>
    /// The single screen is the whole wizard, so advancing always finishes.
    /// </summary>
    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
        => Task.FromResult<GuidedStep>(new GuidedStep.Finish());
}

/// <summary>Service-unreachable fixed info: the steps to try, the actions that
/// still work, and the last known administrator contact.</summary>
public sealed class ServiceUnreachableInfo : GuidedWizard
{
    public ServiceUnreachableInfo(ShellContext context)
        : base(context, "W13_Title") { }

    protected override Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        // The third step's wording depends on whether this user can administer.
        var lines = new List<string> { T("W13_Step1"), T("W13_Step2"), T(Context.Writes.CanAdminister ? "W13_Step3_Admin" : "W13_Step3") };
        // Contact lines come from the locally cached contact and are formatted the same way as in
        // AskAdminWizard.
        lines.AddRange(AskAdminWizard.ContactLines(Context.AccessUi.ContactCache.Load(), Culture));
        return Task.FromResult(new WizardScreen("info", WizardScreenKind.Info, T("W13_Title"))
        {
            Text = T("W13_Text"),
            Lines = lines,
            NextLabel = T("Wiz_Done"),
        });
    }

    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
        => Task.FromResult<GuidedStep>(new GuidedStep.Finish());
}
