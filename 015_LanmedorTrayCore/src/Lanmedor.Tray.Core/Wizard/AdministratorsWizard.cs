/*
 * Runs the administrators wizard as a chain of screens keyed by id. FirstScreenAsync reads the
 * host's policy and accounts and builds the hub. Hub turns the hub's choice into a picker, closing
 * or text screen, and NextAsync maps every later screen id to the next screen or to a proposal
 * sent to the host. The managed group SID read at the start is kept in _rpGroup and decides
 * whether adding joins that group or first creates one. Proposal steps look back through History
 * for the account picked on an earlier screen, so each consequence screen must follow its picker.
 */
#pragma warning disable IDE0046

using Lanmedor.Core;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// Changes who administers the companies: adds or removes members of the
/// managed administrators group, picks another group, or sets the
/// administrators' contact.
/// </summary>
public sealed class AdministratorsWizard(ShellContext context)
    : AccessWizardBase(context, "W1_Title")
{
    /// <summary>
    /// Holds the administrators group's SID only when the policy marks that group RpManaged. It is
    /// null when there is no group or the group is not managed, and that null is what Hub and
    /// AddProposal test.
    /// </summary>
    string? _rpGroup;

    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        await LoadPolicyAsync(cancellationToken).ConfigureAwait(true);
        // A policy that exists but is not usable stops here, before the accounts are read. An
        // absent policy carries on with the default view.
        if (Policy.Exists && !Policy.Usable)
        {
            return UnusableScreen();
        }

        await LoadAccountsAsync(cancellationToken).ConfigureAwait(true);
        _rpGroup = Policy.AdminGroup is { RpManaged: true } group ? group.GroupSid : null;

        List<WizardOption> options =
        [
            Option("add", "W1_Opt_Add"),
        ];
        // Remove is offered only for a managed group that has members, which is what lets the
        // remove proposal assert that _rpGroup is non-null.
        if (_rpGroup is not null && Policy.AdminGroup?.Members is { Count: > 0 })
        {
            options.Add(Option("remove", "W1_Opt_Remove"));
        }

        options.Add(Option("group", "W1_Opt_Group"));
        options.Add(Option("contact", "W1_Opt_Contact"));
        // The hub text lists the current administrators, and add is the preselected option.
        return Choice("hub", "W1_Hub_Title", F("W1_Hub_Text", AdminsText()), "add", [.. options]);
    }

    string AdminsText()
    {
        var group = Policy.AdminGroup;
        // No group means the built-in administrators. A group with members shows their names
        // joined by commas, and a group without members shows its own name.
        return group is null
            ? T("W1_BuiltinAdmins")
            : group.Members is { Count: > 0 } members
                ? string.Join(", ", members.Select(m => m.Name ?? T("Wiz_UnknownAccount")))
                : group.Name ?? T("Wiz_UnknownAccount");
    }

    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        // A contact that trims to an empty string is proposed as null, which clears it. Ids with
        // no arm, such as removeLast, end the wizard.
        GuidedStep step = current.Id switch
        {
            "unusable" => new GuidedStep.Finish(),
            "hub" => Hub(current.SelectedId),
            "notManaged" => new GuidedStep.Finish(),
            "add.who" => new GuidedStep.Show(Info(
                "add.consequence",
                "Wiz_Consequence_Title",
                F("W1_Add_Consequence", Picked(current).DisplayName), null, null)),
            "add.consequence" => AddProposal(),
            "remove.who" => new GuidedStep.Show(Info(
                "remove.consequence",
                "Wiz_Consequence_Title",
                F("W1_Remove_Consequence", Picked(current).DisplayName)
                    + (IsSelf(Picked(current)) ? " " + T("W1_Remove_Self") : string.Empty), null, null)),
            "remove.consequence" => ProposeDocument(
                Document,
                [new(AccessGroupOpKind.RemoveMember, _rpGroup!, PickedOf("remove.who").Sid)],
                "W1_Result"),
            "group.which" => new GuidedStep.Show(Info(
                "group.consequence",
                "Wiz_Consequence_Title",
                F("W1_Group_Consequence", Picked(current).DisplayName, AdminsText()), null, null)),
            "group.consequence" => ProposeDocument(
                Document with { AdminGroupSid = PickedOf("group.which").Sid },
                null,
                "W1_Result"),
            "contact" => ProposeDocument(
                Document with { AdminContact = current.TextValue.Trim() is { Length: > 0 } a ? a : null },
                null,
                "W1_Result_Contact"),
            _ => new GuidedStep.Finish(),
        };
        return Task.FromResult(step);
    }

    /// <summary>
    /// A group that the document names but the host does not manage cannot take members here, so
    /// add ends on the notManaged screen. Remove with one member or none ends on removeLast instead
    /// of a picker.
    /// </summary>
    GuidedStep Hub(string? choice) => choice switch
    {
        "add" when Policy.Document?.AdminGroupSid is not null && _rpGroup is null =>
            new GuidedStep.Show(Closing(
                "notManaged",
                "W1_NotManaged_Title",
                F("W1_NotManaged_Text", Policy.AdminGroup?.Name ?? T("Wiz_UnknownAccount")),
                null,
                F("W1_NotManaged_Copy", Policy.AdminGroup?.Name ?? T("Wiz_UnknownAccount")),
                "Wiz_Close")),
        "add" => new GuidedStep.Show(Accounts(
            "add.who",
            "W1_Add_Who_Title",
            T(_rpGroup is null ? "W1_Add_Who_TextNewGroup" : "W1_Add_Who_Text"),
            AccountsList,
            multiSelect: false,
            groupsOnly: false,
            null,
            account =>
            {
                // The add picker offers only user accounts that are not already members, comparing
                // SIDs ordinally.
                var members = (Policy.AdminGroup?.Members ?? []).Select(m => m.Sid).ToHashSet(StringComparer.Ordinal);
                return account.Kind == LocalAccountKind.User && !members.Contains(account.Sid);
            })),
        "remove" when (Policy.AdminGroup?.Members?.Count ?? 0) <= 1 =>
            new GuidedStep.Show(Closing("removeLast", "W1_Remove_LastTitle", T("W1_Remove_Last"), null, null, "Wiz_Close")),
        "remove" => new GuidedStep.Show(Accounts(
            "remove.who",
            "W1_Remove_Who_Title",
            T("W1_Remove_Who_Text"),
            [.. (Policy.AdminGroup?.Members ?? []).Select(m => new LocalAccount(m.Sid, m.Name ?? T("Wiz_UnknownAccount"), null, LocalAccountKind.User))],
            multiSelect: false,
            groupsOnly: false)),
        "group" => new GuidedStep.Show(Accounts("group.which", "W1_Group_Which_Title", T("W1_Group_Which_Text"), AccountsList, multiSelect: false, groupsOnly: true)),
        "contact" => new GuidedStep.Show(new WizardScreen("contact", WizardScreenKind.Text, T("W1_Contact_Title"))
        {
            Text = T("W1_Contact_Text"),
            MaxLength = 200,
            TextValue = Policy.Document?.AdminContact ?? string.Empty,
        }),
        _ => new GuidedStep.Finish(),
    };

    GuidedStep.Propose AddProposal()
    {
        var sid = PickedOf("add.who").Sid;
        // Both ops carry a null group id because the group does not exist yet; the create op comes
        // before the add op, and the document's AdminGroupSid is cleared.
        if (_rpGroup is null)
        {
            // No managed group yet: the host creates one and adds the account to it.
            return ProposeDocument(
                Document with { AdminGroupSid = null },
                [
                    new(AccessGroupOpKind.CreateAdminGroup, null, null),
                    new(AccessGroupOpKind.AddMember, null, sid),
                ],
                "W1_Result");
        }

        return ProposeDocument(Document, [new(AccessGroupOpKind.AddMember, _rpGroup!, sid)], "W1_Result");
    }

    static Lanmedor.Tray.Core.Access.PickedAccount Picked(WizardScreen screen)
    {
        var picked = screen.Picker?.Picked;
        // Only the first picked account is used. A screen with no pick throws
        // InvalidOperationException.
        return picked is not [var account, ..] ? throw new InvalidOperationException("No account was picked.") : account;
    }

    /// <summary>
    /// History.Last returns the most recent visit to that screen, so going back and picking again
    /// uses the newer pick. It throws if the screen was never shown.
    /// </summary>
    Lanmedor.Tray.Core.Access.PickedAccount PickedOf(string screenId) =>
        Picked(History.Last(s => s.Id == screenId));

    /// <summary>
    /// The match is by display name against the signed-in identity's account name, ignoring case,
    /// not by SID.
    /// </summary>
    bool IsSelf(Lanmedor.Tray.Core.Access.PickedAccount account) =>
        string.Equals(account.DisplayName, Context.AccessUi.Identity.AccountName, StringComparison.OrdinalIgnoreCase);
}
