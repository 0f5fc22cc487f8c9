/*
 * Checks the folders under the configured root for broad write access and guides the user to a
 * remedy. NextAsync branches on the current screen's id: the intro runs the check and keeps it in
 * _check, findings lead to a choice between a new group and an existing one, then to an account
 * picker, then to a fix proposal or manual instructions. Later steps read earlier choices back
 * from History by screen id, so Proposal and InstructionsAsync rely on the "group", "existing" and
 * "people" screens having been shown. Once the fix is applied, OnAppliedAsync repeats the check to
 * build the result lines.
 */
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>The root folder's rights fix — strand 28.</summary>
/// <remarks>
/// A root on a network share only gets manual instructions. A local root may also choose the <c>Fix it for me</c>
/// option, which proposes the fix through the trusted confirmation window.
/// </remarks>
public sealed class FolderRightsWizard : AccessWizardBase
{
    /// <summary>
    /// Set when the user leaves the intro screen and null before that; later steps read its
    /// location and folder fingerprints from it.
    /// </summary>
    private CheckFolderRightsResult? _check;

    /// <summary>Initializes a new instance of the <see cref="FolderRightsWizard"/> class.</summary>
    public FolderRightsWizard(ShellContext context) : base(context, "W6_Title") { }

    /// <inheritdoc />
    protected override Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
        => Task.FromResult(new WizardScreen("intro", WizardScreenKind.Info, T("W6_Intro_Title"))
        {
            Text = T("W6_Intro_Text"),
            NextLabel = T("W6_Check"),
        });

    /// <inheritdoc />
    protected override async Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        switch (current.Id)
        {
            case "intro":
                _check = await Client.CheckFolderRightsAsync(
                    new CheckFolderRightsRequest(), cancellationToken).ConfigureAwait(true);

                // With no root, Stay keeps the user on the intro screen with a warning, so the
                // check can be run again.
                if (_check.Location == FolderLocation.None)
                {
                    return new GuidedStep.Stay(new InfoBarItem(StatusTone.Warning, T("W6_NoRoot")));
                }

                // With no findings the "ok" screen is shown, and leaving it finishes the wizard.
                var findings = Findings(_check);
                return new GuidedStep.Show(findings.Count == 0
                    ? Closing("ok", "W6_Ok_Title", T("W6_Ok_Text"), null, null, "Wiz_Done")
                    : Info("findings", "W6_Findings_Title", T("W6_Findings_Text"), findings, null));

            case "ok":
                return new GuidedStep.Finish();

            case "findings":
                // The account list has to be loaded here, before either picker screen reads
                // AccountsList.
                await LoadAccountsAsync(cancellationToken).ConfigureAwait(true);
                return new GuidedStep.Show(Choice("group", "W6_Group_Title", T("W6_Group_Text"), "create",
                    Option("create", "W6_Group_Create"), Option("existing", "W6_Group_Existing")));

            case "group":
            {
                // Creating a group opens a multi-select picker limited to user accounts; otherwise
                // a single-select picker shows groups only.
                if (current.SelectedId == "create")
                {
                    return new GuidedStep.Show(Accounts("people", "W6_People_Title", T("W6_People_Text"), AccountsList,
                        multiSelect: true, groupsOnly: false, null, account => account.Kind == LocalAccountKind.User));
                }

                return new GuidedStep.Show(Accounts("existing", "W6_Existing_Title", T("W6_Existing_Text"), AccountsList,
                    multiSelect: false, groupsOnly: true, null, null));
            }

            case "existing":
            case "people":
            {
                // The automatic fix is offered only for a local root, using the location found at
                // the intro; any other location goes straight to the instructions.
                if (_check?.Location == FolderLocation.Local)
                {
                    return new GuidedStep.Show(Choice("fix", "W6_Fix_Title", T("W6_Fix_Text"), "fixNow",
                        Option("fixNow", "W6_Fix_Now"), Option("instructions", "W6_Fix_Instructions")));
                }

                return new GuidedStep.Show(await InstructionsAsync(cancellationToken).ConfigureAwait(true));
            }

            case "fix":
            {
                if (current.SelectedId == "fixNow")
                {
                    return Proposal();
                }

                return new GuidedStep.Show(await InstructionsAsync(cancellationToken).ConfigureAwait(true));
            }
        }

        // Any id not handled above, such as "instructions", ends the wizard.
        return new GuidedStep.Finish();
    }

    /// <summary>The sid the chosen existing group carries.</summary>
    private string? ChosenGroupSid
    {
        get
        {
            // LastOrDefault takes the latest visit if the screen was shown more than once; only
            // the first picked entry counts, and nothing picked gives null.
            var picked = History.LastOrDefault(screen => screen.Id == "existing")?.Picker?.Picked;
            return picked is { Count: > 0 } ? picked[0].Sid : null;
        }
    }

    private bool CreatesGroup
        => History.LastOrDefault(screen => screen.Id == "group")?.SelectedId == "create";

    private GuidedStep.Propose Proposal()
    {
        IReadOnlyList<AccessGroupOp>? ops = null;
        if (CreatesGroup)
        {
            // The group creation comes first, then one AddMember per picked person, so two people
            // give three operations; when no group is created, ops stays null.
            ops =
            [
                new AccessGroupOp(AccessGroupOpKind.CreateErpUsersGroup),
                .. (History.LastOrDefault(screen => screen.Id == "people")?.Picker?.Picked ?? [])
                    .Select(p => new AccessGroupOp(AccessGroupOpKind.AddMember, null, p.Sid)),
            ];
        }

        // The request carries either group operations or an existing group's sid, never both.
        var groupSid = CreatesGroup ? null : ChosenGroupSid;
        // Every folder from the intro check is sent with its fingerprint.
        var request = new ProposeFolderRightsFixRequest(
            groupSid,
            ops,
            [.. (_check?.Folders ?? []).Select(f => new FolderFingerprint(f.Path, f.Fingerprint))],
            SlovakNames);

        // The proposal holds a delegate, so the call is made only when the step is carried out.
        return new GuidedStep.Propose((client, ct) => client.ProposeFolderRightsFixAsync(request, ct), T("W6_Result"));
    }

    /// <summary>The manual instructions screen, phrased for the host the root lives on.</summary>
    private async Task<WizardScreen> InstructionsAsync(CancellationToken cancellationToken)
    {
        // The check is run again with the chosen group's sid, or with none when a group is being
        // created, so the instruction lines match that choice.
        var check = await Client.CheckFolderRightsAsync(
            new CheckFolderRightsRequest(CreatesGroup ? null : ChosenGroupSid), cancellationToken).ConfigureAwait(true);

        // Remote text names the root and the computer account, falling back to an empty root or a
        // "no computer account" string.
        var text = check.Location == FolderLocation.Local
            ? T("W6_Instructions_Local")
            : F("W6_Instructions_Remote", check.Root ?? string.Empty, check.ComputerAccount ?? T("W6_NoComputerAccount"));

        return new WizardScreen("instructions", WizardScreenKind.Info, T("W6_Instructions_Title"))
        {
            Text = text,
            Lines = check.InstructionLines,
            CopyText = string.Join(Environment.NewLine, [text, string.Empty, .. check.InstructionLines]),
            NextLabel = T("Wiz_Done"),
        };
    }

    /// <inheritdoc />
    protected override async Task OnAppliedAsync(CancellationToken cancellationToken)
    {
        // A fresh check after applying shows any remaining findings, or the ok text when there are
        // none.
        var check = await Client.CheckFolderRightsAsync(new CheckFolderRightsRequest(), cancellationToken).ConfigureAwait(true);
        ResultLines = Findings(check) is { Count: > 0 } findings ? findings : [T("W6_Ok_Text")];
    }

    /// <summary>
    /// Gives one line per folder that has broad writers, with all of its writers joined by commas,
    /// so a folder with two writers yields a single line.
    /// </summary>
    private List<string> Findings(CheckFolderRightsResult check)
        => check.Folders
            .Where(f => f.BroadWriters.Count > 0)
            .Select(f => F("W6_Finding", string.Join(", ", f.BroadWriters), f.Path))
            .ToList();
}
