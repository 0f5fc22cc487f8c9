using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanmedor.Core;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

public sealed class NoAccessAdministration : IAccessAdministration
{
    public static readonly NoAccessAdministration Instance = new();
    /// <summary>
    /// The private constructor means Instance is the only object of this class.
    /// </summary>
    private NoAccessAdministration()
    {
    }

    /// <summary>
    /// The shared refusal used by every propose method whose result type is ProposeChangeResult: a
    /// null first value, the fixed code and an empty error list.
    /// </summary>
    private static Task<ProposeChangeResult> Refused()
        => Task.FromResult(new ProposeChangeResult(null, "change_action_unavailable", Array.Empty<SettingsError>()));

    public Task<GetAdminContactsResult> GetAdminContactsAsync(CancellationToken cancellationToken)
        => Task.FromResult(new GetAdminContactsResult(Array.Empty<string>(), true, null));

    /// <summary>
    /// Because this body is not async, the exception is thrown at call time rather than returned as
    /// a faulted task. Callers must catch it around the call itself.
    /// </summary>
    public Task<GetAccessPolicyResult> GetAccessPolicyAsync(CancellationToken cancellationToken)
        => throw new InvalidOperationException("change_action_unavailable");

    public Task<ListLocalAccountsResult> ListLocalAccountsAsync(CancellationToken cancellationToken)
        => Task.FromResult(new ListLocalAccountsResult(Array.Empty<LocalAccount>(), false, null));

    public Task<ProposeChangeResult> ProposeAccessChangeAsync(
        ProposeAccessChangeRequest request, ChangeActor proposer, CancellationToken cancellationToken)
        => Refused();

    public Task<ProposeAdminBootstrapResult> ProposeAdminBootstrapAsync(
        ProposeAdminBootstrapRequest request, string callerSid, ChangeActor proposer, CancellationToken cancellationToken)
        => Task.FromResult(new ProposeAdminBootstrapResult(null, "change_action_unavailable", Array.Empty<string>()));

    public Task<CheckFolderRightsResult> CheckFolderRightsAsync(CheckFolderRightsRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new CheckFolderRightsResult(FolderLocation.None, null, null, Array.Empty<FolderRightsFolder>(), Array.Empty<string>()));

    public Task<ProposeChangeResult> ProposeFolderRightsFixAsync(ProposeFolderRightsFixRequest request, ChangeActor proposer, CancellationToken cancellationToken)
        => Refused();

    public Task<ProposeChangeResult> ProposeLeaseTakeoverAsync(ProposeLeaseTakeoverRequest request, ChangeActor proposer, CancellationToken cancellationToken)
        => Refused();

    public Task<ProposeChangeResult> ProposeMachineAutostartAsync(ProposeMachineAutostartRequest request, ChangeActor proposer, CancellationToken cancellationToken)
        => Refused();

    public Task<ProposeChangeResult> ProposeApplyPendingRootAsync(ChangeActor proposer, CancellationToken cancellationToken)
        => Refused();
}
