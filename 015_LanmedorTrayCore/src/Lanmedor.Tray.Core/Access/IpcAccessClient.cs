/*
 * Forwards every access request from the window to an IpcClient obtained from one
 * IpcConnectionSource that this instance holds for its whole life. Each method first awaits the
 * client from that source and then awaits the same-named call on it, passing the request and token
 * through unchanged and returning its result as is. Errors from connecting or from the call itself
 * reach the caller unwrapped. Disposing the instance disposes the source, so a probe, its commit
 * and any cancel are meant to go through one instance before it is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// Adapts the shipped <see cref="IpcClient"/> to the session-held connection the window needs, so the
/// pending change survives between probe and commit.
/// </summary>
public sealed class IpcAccessClient : IAccessClient, IAsyncDisposable
{
    /// <summary>
    /// The single connection source shared by every call below; it is the only state this class
    /// keeps.
    /// </summary>
    private readonly IpcConnectionSource _connection;

    public IpcAccessClient(IpcConnectionSource connection)
    {
        // A null source is rejected here, so every method can use the field without checking it.
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    /// <summary>
    /// The token is passed to the connect step too, so a cancelled caller can stop before any
    /// request is sent.
    /// </summary>
    private Task<IpcClient> ClientAsync(CancellationToken cancellationToken) => _connection.GetAsync(cancellationToken);

    /// <summary>
    /// Each forwarder awaits twice: first for the client, then for the request itself.
    /// ConfigureAwait(false) on both awaits lets the continuations run without returning to the
    /// caller's context.
    /// </summary>
    public async Task<GetAdminContactsResult> GetAdminContactsAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).GetAdminContactsAsync(cancellationToken).ConfigureAwait(false);

    public async Task<GetAccessPolicyResult> GetAccessPolicyAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).GetAccessPolicyAsync(cancellationToken).ConfigureAwait(false);

    public async Task<ListLocalAccountsResult> ListLocalAccountsAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ListLocalAccountsAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The propose calls return a ProposeChangeResult; a later ConfirmChangeAsync or
    /// CancelChangeAsync acts on that change, which is why all of them share this instance's
    /// source.
    /// </summary>
    public async Task<ProposeChangeResult> ProposeAccessChangeAsync(ProposeAccessChangeRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ProposeAccessChangeAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<CheckFolderRightsResult> CheckFolderRightsAsync(CheckFolderRightsRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).CheckFolderRightsAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeFolderRightsFixAsync(ProposeFolderRightsFixRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ProposeFolderRightsFixAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeLeaseTakeoverAsync(ProposeLeaseTakeoverRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ProposeLeaseTakeoverAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<ProposeChangeResult> ProposeMachineAutostartAsync(ProposeMachineAutostartRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ProposeMachineAutostartAsync(request, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// This call and the getters of contacts, policy, local accounts, settings and state take only
    /// a token and no request object.
    /// </summary>
    public async Task<ProposeChangeResult> ProposeApplyPendingRootAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ProposeApplyPendingRootAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Audit pages are requested one at a time, and each page request goes over the same shared
    /// source.
    /// </summary>
    public async Task<GetAuthorizationAuditPageResult> GetAuthorizationAuditPageAsync(GetAuthorizationAuditPageRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).GetAuthorizationAuditPageAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<ConfirmChangeResult> ConfirmChangeAsync(ConfirmChangeRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).ConfirmChangeAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<CancelChangeResult> CancelChangeAsync(CancelChangeRequest request, CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).CancelChangeAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).GetSettingsAsync(cancellationToken).ConfigureAwait(false);

    public async Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken) =>
        await (await ClientAsync(cancellationToken).ConfigureAwait(false)).GetStateAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Ownership ends here: the source passed to the constructor is disposed with this client, so
    /// the caller must not go on using it afterwards.
    /// </summary>
    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
