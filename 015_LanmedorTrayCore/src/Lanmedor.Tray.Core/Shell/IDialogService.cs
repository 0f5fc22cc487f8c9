namespace Lanmedor.Tray.Core.Shell;

/// The shell's single dialog surface. One modal at a time: showing a second before the first
/// resolved cancels the first (the operator opened on top of what was open). Everything below is
/// completion-based, per the captured contract (BUILD_SPEC_V2 §14).
/// </summary>
public interface IDialogService
{
    /// The dialog currently covering the shell, or <c>null</c>.
    DialogViewModel? Current { get; }

    /// Shows the dialog and completes when it resolves: <c>true</c> = primary, <c>false</c> =
    /// secondary, <c>null</c> = closed/cancelled/scrimmed away (including being superseded).
    Task<bool?> ShowAsync(DialogViewModel dialog, CancellationToken cancellationToken);
}
