using Lanmedor.Settings;

namespace Lanmedor.Tray.Core.ViewModels.Settings;

/// The preview-and-confirm surface the unlock flow drives (BUILD_SPEC_V2 §4): the
/// service's own summary, rendered by this dialog. Only the in-app dialog is this round's build — its
/// service side (propose_change's summary + summary_hash, confirm_change's refused/cancelled/timed-out
/// outcomes) has existed since the earlier service overhaul, consumed here for the first time (Round 3).
/// </summary>
public interface IConfirmChangeDialog
{
    /// Completes <c>true</c> only when the operator chose to save — Back, Escape, the window close, an
    /// outcome the service reported (refused/cancelled/timed_out), or an unreachable service all
    /// complete <c>false</c>, and only this ViewModel's long-click counterpart makes any of them
    /// anything but a plain cancel (BUILD_SPEC_V2 §4.5 / DECISIONS.md D123: the Cancel-the-change
    /// link exists only while target-state pair one is still waiting for the dialog's confirmation).
    /// </summary>
    Task<bool> ConfirmAsync(IReadOnlyList<SummaryLine> summary, string summaryHash, bool restartNeeded, CancellationToken cancellationToken);
}

/// How a settings save ended.
/// </summary>
public enum SaveOutcomeKind
{
    /// A successful apply.
    Applied,
    Cancelled,
    Refused,
    Unreachable,
}
