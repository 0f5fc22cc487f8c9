using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Settings;

/// Where a proposed settings change stands: not proposed yet, waiting for the operator's
/// confirmation, or ended as applied, refused or cancelled.
public enum ChangeSessionState
{
    NotProposed,
    AwaitingConfirmation,
    Applied,
    Refused,
    Cancelled,
}

/// The settings mutation set (BUILD_SPEC_V2 §4) — each verb is a complete round trip on its own.
public interface ISettingsChangeClient
{
    Task<ProposeChangeResult> ProposeChangeAsync(ProposeChangeRequest request, CancellationToken cancellationToken);
    Task<ProposeChangeResult> ProposeCompanyChangeAsync(ProposeCompanyChangeRequest request, CancellationToken cancellationToken);
    Task<ConfirmChangeResult> ConfirmChangeAsync(ConfirmChangeRequest request, CancellationToken cancellationToken);
    Task<CancelChangeResult> CancelChangeAsync(CancelChangeRequest request, CancellationToken cancellationToken);

    /// Persisted postpone of the startup prompt (DECISIONS.md D124, D133): the service writes the updater
    /// folder's postpone.json and the tray learns the same UpdateState from the next StateSnapshot — no
    /// tray-side flag, folder permissions untouched (D134). Same round-trip shape as the verbs above.
    Task<PostponeUpdateResult> PostponeUpdateAsync(CancellationToken cancellationToken);

    Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken);
}
