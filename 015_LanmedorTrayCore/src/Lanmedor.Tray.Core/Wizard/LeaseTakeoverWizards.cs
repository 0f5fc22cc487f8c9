/*
 * Holds two confirmation wizards. LeaseTakeoverWizard reads the state and settings, offers a
 * choice only when the root has an owner, and on "takeOver" shows a tick screen whose value is
 * sent in the takeover proposal. If the owner reports that a takeover isn't possible, the user
 * stays on the choice screen with a warning. ApplyPendingRootWizard shows a choice only when a
 * pending root exists, along with the queue size, and proposes applying it when "now" is picked.
 */
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.ViewModels.Overview;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>Take over a root lease that lost its owner — strands 21 to 24 on the GUI's side.</summary>
public sealed class LeaseTakeoverWizard : AccessWizardBase
{
    /// <summary>
    /// Taken from the state on the first screen and read again in NextAsync for the takeover check
    /// and the host name.
    /// </summary>
    private RootOwnerInfo? _owner;

    /// <summary>Initializes a new instance of the <see cref="LeaseTakeoverWizard"/> class.</summary>
    public LeaseTakeoverWizard(Shell.ShellContext context) : base(context, "W7_Title") { }

    /// <inheritdoc />
    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        var state = await Client.GetStateAsync(cancellationToken).ConfigureAwait(true);
        var root = (await Client.GetSettingsAsync(cancellationToken).ConfigureAwait(true)).Settings.Root ?? string.Empty;
        _owner = state.RootOwner;

        // With no owner a closing screen is shown, and leaving it reaches the Finish default.
        if (_owner is null)
        {
            return Closing("notForeign", "W7_Title", StateFormat.Reason("lease_not_foreign", Culture), null, null, "Wiz_Close");
        }

        var active = _owner.Active ? T("W7_Active_Yes") : T("W7_Active_No");

        return Choice("choice", "W7_Choice_Title",
            F("W7_Choice_Text", root, _owner.Host ?? T("Wiz_UnknownServer"), active),
            defaultId: "keep",
            Option("keep", "W7_Keep"),
            Option("takeOver", "W7_TakeOver"));
    }

    /// <inheritdoc />
    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        GuidedStep step;

        switch (current.Id)
        {
            // Choosing "keep" matches no case and finishes.
            case "choice" when current.SelectedId == "takeOver":
            {
                // Not an "info", but a Warning one: the takeover must wait for the moment the lease is genuinely free.
                if (_owner is { TakeoverPossible: false })
                {
                    step = new GuidedStep.Stay(new ViewModels.Dialogs.InfoBarItem(Services.StatusTone.Warning,
                        StateFormat.Reason("lease_owner_alive", Culture)));
                    break;
                }

                // The tick label names the owner's host, or an unknown-server text.
                step = new GuidedStep.Show(new WizardScreen("tick", WizardScreenKind.Tick, T("W7_Tick_Title"))
                {
                    Text = T("W7_Tick_Text"),
                    TickLabel = F("W7_Tick_Label", _owner?.Host ?? T("Wiz_UnknownServer")),
                });
                break;
            }

            case "tick":
                // The payload carries ONLY the admitted flag.
                step = new GuidedStep.Propose(
                    (client, ct) => client.ProposeLeaseTakeoverAsync(new ProposeLeaseTakeoverRequest(current.Ticked), ct),
                    T("W7_Result"));
                break;

            default:
                step = new GuidedStep.Finish();
                break;
        }

        return Task.FromResult(step);
    }
}

/// <summary>Apply a <c>pending_root</c> — strand 12, the counterpart of the Settings Gui's own confirmation.</summary>
public sealed class ApplyPendingRootWizard : AccessWizardBase
{
    /// <summary>Initializes a new instance of the <see cref="ApplyPendingRootWizard"/> class.</summary>
    public ApplyPendingRootWizard(Shell.ShellContext context) : base(context, "W8_Title") { }

    /// <inheritdoc />
    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        var settings = (await Client.GetSettingsAsync(cancellationToken).ConfigureAwait(true)).Settings;
        var pending = settings.PendingRoot;

        // Without a pending root the wizard shows a closing screen, and leaving it finishes.
        if (pending is null)
        {
            return Closing("none", "W8_Title", StateFormat.Reason("pending_root_none", Culture), null, null, "Wiz_Close");
        }

        // The queue size is only fetched once a pending root exists; null shows as unknown, and
        // "N0" adds group separators, so 12345 reads "12,345" in en-US.
        var queue = (await Client.GetStateAsync(cancellationToken).ConfigureAwait(true)).QueueSize;
        var queueText = queue?.ToString("N0", Culture) ?? T("Wiz_Unknown");

        return Choice("choice", "W8_Choice_Title",
            F("W8_Choice_Text", settings.Root ?? string.Empty, pending, queueText),
            defaultId: "now",
            Option("now", "W8_Now"),
            Option("wait", "W8_Wait"));
    }

    /// <inheritdoc />
    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        // Only "now" on the choice screen proposes applying the root; "wait" and the closing
        // screen both finish.
        GuidedStep step = current.Id == "choice" && current.SelectedId == "now"
            ? new GuidedStep.Propose((client, ct) => client.ProposeApplyPendingRootAsync(ct), T("W8_Result"))
            : new GuidedStep.Finish();

        return Task.FromResult(step);
    }
}
