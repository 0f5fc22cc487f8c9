using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Access;

/// The Access tab's seam: the IPC calls it makes, as one async handle. A recording fake in the
/// tests list lets the ViewModel be driven without a pipe, a second user and a folder to write into.
/// Deliberately one seam rather than one per verb — the service page's shape, and one place for the fix
/// that re-opens on a dropped connection.
///
/// The names read the same as <see cref="IServiceSession"/>'s on purpose: a member that does the same
/// thing under both must not change its name at the seam (the prefbugfix session-3 slip).
public interface IAccessClient : IAsyncDisposable
{
    /// The Admins & Support block's contacts. Never <c>null</c>; an <see cref="AdminContacts.Empty"/>
    /// means there is no hotline at all and the caller says so instead of showing a blank field.
    Task<GetAdminContactsResult> GetAdminContactsAsync(CancellationToken cancellationToken);

    /// What the caller may do, read by the service itself: the Reg sub-tab's switch positions and
    /// which actions appear at all.
    Task<GetAccessPolicyResult> GetAccessPolicyAsync(CancellationToken cancellationToken);

    /// Every enabled local Windows account — the subject picker's suggestions. The typed value is
    /// validated at propose time in any case, so an account created after this was read still works.
    Task<ListLocalAccountsResult> ListLocalAccountsAsync(CancellationToken cancellationToken);

    /// One subject change, re-authenticated: the prompt below answers the carve-out's demand, and no
    /// code path reaches the apply on confirmation alone.
    Task<ProposeChangeResult> ProposeAccessChangeAsync(ProposeAccessChangeRequest request, CancellationToken cancellationToken);

    /// The read-only Verify action. Returns a verdict rather than throwing on "noncompliant": the caller
    /// must reach the Repair button with the verdict still showing.
    Task<CheckFolderRightsResult> CheckFolderRightsAsync(CheckFolderRightsRequest request, CancellationToken cancellationToken);

    /// Repair ACLs. The dialog carries the distinct confirmation its wording promises.
    Task<ProposeChangeResult> ProposeFolderRightsFixAsync(ProposeFolderRightsFixRequest request, CancellationToken cancellationToken);

    /// Take over a lease. Reserved kind; never offered in this push.
    Task<ProposeChangeResult> ProposeLeaseTakeoverAsync(ProposeLeaseTakeoverRequest request, CancellationToken cancellationToken);

    /// Machine autostart. Reserved kind; never offered in this push.
    Task<ProposeChangeResult> ProposeMachineAutostartAsync(ProposeMachineAutostartRequest request, CancellationToken cancellationToken);

    /// Apply the root the service has pending. Never storage — a storage-held pending root is refused,
    /// and the UI offers only what the service says is pending.
    Task<ProposeChangeResult> ProposeApplyPendingRootAsync(CancellationToken cancellationToken);

    /// One page of the authorisation audit.
    Task<GetAuthorizationAuditPageResult> GetAuthorizationAuditPageAsync(GetAuthorizationAuditPageRequest request, CancellationToken cancellationToken);
    Task<ConfirmChangeResult> ConfirmChangeAsync(ConfirmChangeRequest request, CancellationToken cancellationToken);
    Task<CancelChangeResult> CancelChangeAsync(CancelChangeRequest request, CancellationToken cancellationToken);
    Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken);

    /// The tray's read path to live runtime.json — the pending root and the override state are real now,
    /// and the feed's opening StateSnapshot carries no copy of either.
    Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken);
}

/// Opens an <see cref="IAccessClient"/>, or <c>null</c> when no session could be opened: nobody logged
/// on. The page must greet that unsigned-in state quietly — held at the MainWindow seam, where a fault
/// that escaped would reach the window's crash toast.
public interface IAccessClientFactory
{
    IAccessClient Open();
}
