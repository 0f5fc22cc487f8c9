namespace Lanmedor.Ipc;

/// <summary>The access-administration operations served over the pipe.</summary>
public interface IAccessAdministration
{
    /// <summary>Reads the performer contact and administrator messages.</summary>
    Task<GetAdminContactsResult> GetAdminContactsAsync(CancellationToken cancellationToken);

    /// <summary>Reads the configured access policy and its subjects.</summary>
    Task<GetAccessPolicyResult> GetAccessPolicyAsync(CancellationToken cancellationToken);

    /// <summary>Lists the local accounts.</summary>
    Task<ListLocalAccountsResult> ListLocalAccountsAsync(CancellationToken cancellationToken);

    /// <summary>Proposes an access-policy change.</summary>
    Task<ProposeChangeResult> ProposeAccessChangeAsync(ProposeAccessChangeRequest request, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken);

    /// <summary>Proposes the administrator bootstrap.</summary>
    Task<ProposeAdminBootstrapResult> ProposeAdminBootstrapAsync(ProposeAdminBootstrapRequest request, string callerSid, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken);

    /// <summary>Checks the rights on a component folder.</summary>
    Task<CheckFolderRightsResult> CheckFolderRightsAsync(CheckFolderRightsRequest request, CancellationToken cancellationToken);

    /// <summary>Proposes a folder-rights fix.</summary>
    Task<ProposeChangeResult> ProposeFolderRightsFixAsync(ProposeFolderRightsFixRequest request, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken);

    /// <summary>Proposes a lease takeover.</summary>
    Task<ProposeChangeResult> ProposeLeaseTakeoverAsync(ProposeLeaseTakeoverRequest request, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken);

    /// <summary>Proposes enabling or disabling the machine autostart entry.</summary>
    Task<ProposeChangeResult> ProposeMachineAutostartAsync(ProposeMachineAutostartRequest request, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken);

    /// <summary>Proposes applying the pending root.</summary>
    Task<ProposeChangeResult> ProposeApplyPendingRootAsync(Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken);
}

/// <summary>The client side of the administrator bootstrap flow.</summary>
public interface IAdminBootstrapClient
{
    /// <summary>Proposes the bootstrap.</summary>
    Task<ProposeAdminBootstrapResult> ProposeAsync(ProposeAdminBootstrapRequest request, CancellationToken cancellationToken);

    /// <summary>Confirms the bootstrap proposal.</summary>
    Task<ConfirmChangeResult> ConfirmAsync(ConfirmChangeRequest request, CancellationToken cancellationToken);

    /// <summary>Cancels the bootstrap proposal.</summary>
    Task<CancelChangeResult> CancelAsync(CancelChangeRequest request, CancellationToken cancellationToken);
}

/// <summary>Appends bytes durably to a file.</summary>
public interface IAppendOnlyFile
{
    /// <summary>Appends the bytes to the file at <paramref name="path"/> and flushes them durably.</summary>
    Task AppendDurableAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);
}

/// <summary>
/// Authenticates the connection and yields a SID-keyed caller principal; fail-closed when the identity
/// cannot be established (ADR-009, FR-019).
/// </summary>
public interface ICallerIdentityProvider
{
    /// <summary>Returns the authenticated principal for a connected pipe, or an unauthenticated principal (no permissions).</summary>
    /// <param name="connection">The server pipe that accepted the client.</param>
    CallerPrincipal GetCallerPrincipal(System.IO.Pipes.NamedPipeServerStream connection);
}

/// <summary>Resets a company's circuit breaker.</summary>
public interface ICompanyBreakerControl
{
    /// <summary>Resets the breaker of <paramref name="companyId"/>.</summary>
    Task<ResetBreakerResult> ResetAsync(string companyId, Lanmedor.Settings.ChangeActor proposer, CancellationToken cancellationToken);
}

/// <summary>Tests a company's API key against the remote service.</summary>
public interface ICompanyKeyTester
{
    /// <summary>Runs the key test.</summary>
    Task<TestCompanyKeyResult> TestAsync(TestCompanyKeyRequest request, CancellationToken cancellationToken);
}

/// <summary>Produces a secured named-pipe server stream implementing the shared ACL (ADR-009, FR-018).</summary>
public interface IPipeSecurityFactory
{
    /// <summary>
    /// Creates a server stream with the host grant and first-instance and remote-client restrictions.
    /// </summary>
    /// <param name="pipeName">Registered pipe name.</param>
    /// <param name="maxInstances">Bounded instance count (FR-017).</param>
    /// <param name="firstInstance">Whether this must be the first instance (prevents a prior-process leftover).</param>
    System.IO.Pipes.NamedPipeServerStream CreateServerStream(string pipeName, int maxInstances, bool firstInstance);
}

/// <summary>
/// Verifies the server end of the pipe before the client trusts the channel (ADR-009).
/// </summary>
public interface IPipeServerVerifier
{
    /// <summary>Verdict for a just-connected instance before any user or company data is sent.</summary>
    /// <param name="connection">The connected client instance.</param>
    PipeServerVerdict Verify(System.IO.Pipes.NamedPipeClientStream connection);
}

/// <summary>Evaluates the authenticated caller principal into capabilities fresh per call (ADR-009, FR-019).</summary>
public interface IRpAuthorizationPolicy
{
    /// <summary>Evaluates the capabilities of the principal.</summary>
    /// <param name="caller">The authenticated caller.</param>
    /// <param name="cancellationToken">Abort token.</param>
    System.Threading.Tasks.ValueTask<CallerCapabilities> EvaluateAsync(CallerPrincipal? caller, CancellationToken cancellationToken);
}

/// <summary>Evaluates Diagnostics preflight checks.</summary>
public interface IRpDiagnostics
{
    /// <summary>Evaluates branch path candidates.</summary>
    /// <param name="request">Lowercase branch candidates.</param>
    /// <param name="cancellationToken">Host-lifetime cancellation.</param>
    Task<DiscoverBranchesResult> DiscoverBranchesAsync(DiscoverBranchesRequest request, CancellationToken cancellationToken);

    /// <summary>Runs one connection preflight using the company's stored API key.</summary>
    /// <param name="request">Company id and price type.</param>
    /// <param name="cancellationToken">Host-lifetime cancellation.</param>
    Task<RunConnectionCheckResult> RunConnectionCheckAsync(RunConnectionCheckRequest request, CancellationToken cancellationToken);
}

/// <summary>The host-lifetime dispatch source that broadcasts state transitions and health alerts to every open session (ADR-009, FR-016).</summary>
public interface IRpNotificationSource
{
    /// <summary>The host's retained last-known snapshot, replayed to a new subscriber [FR-028].</summary>
    IReadOnlyList<IpcNotification> GetReplaySnapshot();

    /// <summary>Raised once per notification instance (state transition or alert). Subscribers must never propagate exceptions to the publisher.</summary>
    event EventHandler<IpcNotification>? NotificationRaised;
}

/// <summary>Provides the resident state (<c>GetState</c>).</summary>
public interface IRpStateProvider
{
    /// <summary>Reads the current state.</summary>
    Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken);
}

/// <summary>Requests a postpone of the update reminder [NFR-065].</summary>
public interface IUpdatePostponeControl
{
    /// <summary>Postpones the update reminder.</summary>
    /// <param name="cancellationToken">Host-lifetime cancellation token.</param>
    Task<PostponeUpdateResult> PostponeAsync(CancellationToken cancellationToken);
}
