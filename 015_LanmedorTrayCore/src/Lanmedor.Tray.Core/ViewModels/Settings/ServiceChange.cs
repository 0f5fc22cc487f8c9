using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Settings;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Core.ViewModels.Settings;

/// <summary>The result of a save: applied, refused with a reason, or abandoned.</summary>
public sealed record SaveOutcome(
    SaveOutcomeKind Kind,
    string? Code,
    IReadOnlyList<SettingsError> Errors);

/// <summary>
/// One round trip to the service: propose the change, show the frozen summary for
/// confirmation, then confirm or cancel. Shared by every settings lane so the rules
/// hold everywhere: nothing reaches the service without the summary being confirmed,
/// and cancel leaves the service untouched.
/// </summary>
public static class ServiceChange
{
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static async Task<SaveOutcome> ProposeAndConfirmAsync(
        IServiceSessionFactory sessions,
        IConfirmChangeDialog confirm,
        RpSettingsV1 proposed,
        RpSettingsV1? current,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(proposed);

        try
        {
            // The session is disposed on every exit, including refusal, cancel and the caught
            // failures.
            await using var session = sessions.Open();
            var change = new ChangeSession(session);

            if (!await change.ProposeAsync(new ProposeChangeRequest(proposed, []), cancellationToken)
                    .ConfigureAwait(true))
            {
                return new SaveOutcome(SaveOutcomeKind.Refused, change.RefusalCode, change.Errors);
            }

            // A restart is flagged only when the proposal needs one and its PendingRoot differs
            // from the current one. With no current settings, a non-null PendingRoot counts as
            // changed.
            var restart = SettingsEdits.RestartNeeded(proposed)
                && !string.Equals(proposed.PendingRoot, current?.PendingRoot, StringComparison.Ordinal);

            if (!await confirm.ConfirmAsync(change.Summary, change.SummaryHash ?? string.Empty, restart, cancellationToken)
                    .ConfigureAwait(true))
            {
                // Declining cancels the proposal, so nothing is applied.
                await change.CancelAsync(cancellationToken).ConfigureAwait(true);
                return new SaveOutcome(SaveOutcomeKind.Cancelled, null, []);
            }

            var result = await change.ConfirmAsync(cancellationToken).ConfigureAwait(true);
            // Confirm can still be refused. Only a returned settings version counts as applied,
            // and a refusal here carries its code but no error list.
            return result.SettingsVersion is not null
                ? new SaveOutcome(SaveOutcomeKind.Applied, null, [])
                : new SaveOutcome(SaveOutcomeKind.Refused, result.RefusalCode, []);
        }
        catch (IpcTimeoutException)
        {
            // The code lets the page show a timeout reason. Other I/O and timeout failures carry
            // no code.
            return new SaveOutcome(SaveOutcomeKind.Unreachable, "ipc_timeout", []);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
            // Transport failures become Unreachable instead of propagating. Any other exception
            // still reaches the caller.
            return new SaveOutcome(SaveOutcomeKind.Unreachable, null, []);
        }
    }
}
