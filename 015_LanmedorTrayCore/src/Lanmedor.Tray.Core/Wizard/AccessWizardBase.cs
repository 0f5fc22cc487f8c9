#pragma warning disable IDE0046

using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// The steps every access wizard shares: reading the host's policy and local
/// accounts, naming accounts, and proposing a changed access document.
/// </summary>
public abstract class AccessWizardBase : GuidedWizard
{
    protected AccessWizardBase(ShellContext context, string titleKey)
        : base(context, titleKey)
    {
    }

    /// <summary>
    /// The host's access policy; absent until it has been read.
    /// </summary>
    protected AccessPolicyView Policy { get; private set; } = new(null, "absent", false, true, [], null, false);

    /// <summary>The local accounts the host reported.</summary>
    protected IReadOnlyList<LocalAccount> AccountsList { get; private set; } = [];

    /// <summary>Whether the host is a multi-session machine.</summary>
    protected bool MultiSession { get; private set; }

    /// <summary>The host's machine autostart state, once read.</summary>
    protected bool? MachineAutostart { get; private set; }

    /// <summary>The document to build the next one from: the host's, or an empty one.</summary>
    protected RpAccessV1 Document => Policy.Document ?? new RpAccessV1();

    /// <summary>Whether the wizard's culture is Slovak.</summary>
    protected bool SlovakNames =>
        StateFormat.IsSlovak(Culture);

    /// <summary>Reads the host's policy and remembers it for the conversation.</summary>
    protected async Task LoadPolicyAsync(CancellationToken cancellationToken)
    {
        var policy = await Client.GetAccessPolicyAsync(cancellationToken).ConfigureAwait(true);
        Policy = policy.Policy;
        MultiSession = policy.MultiSessionHost;
        MachineAutostart = policy.MachineAutostart;
    }

    /// <summary>Reads the host's local accounts.</summary>
    protected async Task LoadAccountsAsync(CancellationToken cancellationToken)
    {
        var accounts = await Client.ListLocalAccountsAsync(cancellationToken).ConfigureAwait(true);
        AccountsList = accounts.Accounts;
    }

    /// <summary>The company ids in the host's settings.</summary>
    protected async Task<IReadOnlyList<string>> CompanyIdsAsync(CancellationToken cancellationToken)
    {
        var settings = await Client.GetSettingsAsync(cancellationToken).ConfigureAwait(true);
        return [.. settings.Settings.Companies.Select(c => c.CompanyId)];
    }

    /// <summary>The label a SID is shown under, from the host's document; the accounts the console carries are a fallback.</summary>
    protected string NameOf(string sid) =>
        Policy.Names.FirstOrDefault(n => string.Equals(n.Sid, sid, StringComparison.Ordinal))?.Name
        ?? Policy.AdminGroup?.Members?.FirstOrDefault(n => string.Equals(n.Sid, sid, StringComparison.Ordinal))?.Name
        ?? AccountsList.FirstOrDefault(a => string.Equals(a.Sid, sid, StringComparison.Ordinal))?.Name
        ?? T("Wiz_UnknownAccount");

    /// <summary>The step that proposes `document`, with any group operations, to the host.</summary>
    protected GuidedStep.Propose ProposeDocument(RpAccessV1 document, IReadOnlyList<AccessGroupOp>? ops, string resultKey)
    {
        var request = new ProposeAccessChangeRequest(document, Policy.Fingerprint, ops is { Count: > 0 } ? ops : null, SlovakNames);
        return new(
            (client, ct) => client.ProposeAccessChangeAsync(request, ct),
            T(resultKey));
    }

    /// <summary>What a wizard that may not open says instead.</summary>
    protected WizardScreen UnusableScreen() =>
        Closing("unusable", "Wiz_Unusable_Title", T("Wiz_Unusable_Text"), null, null, "Wiz_Close");

    /// <summary>Whether the document has companies while `companies` has none.</summary>
    protected bool BackToModelA(IReadOnlyList<CompanyAccessV1>? companies) =>
        (Document.Companies?.Count ?? 0) > 0 && (companies?.Count ?? 0) == 0;
}
