/*
 * Runs a real IPC server on a named pipe that is unique to each harness. The server is wired to
 * the real settings handler, change service, access policy store and authorization audit, all over
 * the temporary data root of a SettingsFixture. One EngineDouble instance serves every
 * engine-facing role. The constructor builds the parts in dependency order and starts the server
 * before returning, so a test can call ConnectAsync straight away. DisposeAsync stops the server
 * before it releases the stores the server's handlers use.
 */
using System.IO.Pipes;
using Lanmedor.Core;
using Lanmedor.Core.Disk;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tests.Settings;

namespace Lanmedor.Tests.Ipc;

/// <summary>
/// An <see cref="IpcServer"/> on a fresh pipe name over the real settings handler and change service
/// on a temporary data root, with the neutral pipe security; <see cref="Engine"/> stands where the
/// engine's own handlers sit.
/// </summary>
internal sealed class IpcHarness : IAsyncDisposable
{
    /// <summary>
    /// A null identity falls back to the neutral provider. A null accessPolicy writes no policy
    /// file. The administration factory receives this harness, so it can reach Settings, Policy and
    /// Audit, which are already assigned when it runs; Server is still unassigned at that point.
    /// </summary>
    public IpcHarness(ICallerIdentityProvider? identity = null, string? accessPolicy = null, Func<IpcHarness, IAccessAdministration>? administration = null)
    {
        // Engine is already set by its property initializer before this body runs, so its
        // ClearBreakerAsync method group is valid here.
        Settings = new SettingsFixture(Engine.ClearBreakerAsync);
        // ResetAsync on the engine double proposes resets through this same change service, so
        // breaker proposals and settings proposals share one set of state.
        Engine.Service = Settings.Service;
        var config = Path.Join(Settings.DataRoot, "config");
        Policy = new AccessPolicyStore(Settings.Files, config, Settings.Time);
        if (accessPolicy is not null)
        {
            // The policy file goes to the store's path before the server starts, so it is on disk
            // before any request can arrive.
            File.WriteAllText(Policy.FilePath, accessPolicy);
        }

        Audit = new AuthorizationAudit(Settings.Files, PhysicalAppendOnlyFile.Instance, Path.Join(Settings.DataRoot, "audit"), TimeProvider.System);
        var access = new IpcAccessControl(new AccessPolicyAuthorization(Policy, SingleUserHostSessionModel.Instance), Audit);
        var handler = new SettingsIpcHandler(Settings.Service, Settings.Log, Settings.Files, Settings.Time);
        // The same EngineDouble is passed once for each engine interface, so setting State,
        // filling Replay or calling Raise on it reaches every handler that uses those roles.
        Server = new IpcServer(NeutralPipeSecurityFactory.Instance, identity ?? NeutralCallerIdentityProvider.Instance, handler,
            Engine, Engine, Engine, Engine, Engine, Engine, access, PipeName, administration: administration?.Invoke(this));
        Server.Start();
    }

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, and the first 12 of them make the suffix, so
    /// harnesses running in parallel do not share a pipe.
    /// </summary>
    public string PipeName { get; } = "rp-test-" + Guid.NewGuid().ToString("N")[..12];

    public SettingsFixture Settings { get; }

    public AccessPolicyStore Policy { get; }

    public AuthorizationAudit Audit { get; }

    public EngineDouble Engine { get; } = new();

    public IpcServer Server { get; }

    public Task<IpcClient> ConnectAsync() => IpcClient.ConnectAsync(PipeName, TimeSpan.FromSeconds(10), CancellationToken.None);

    public async ValueTask DisposeAsync()
    {
        // The server is disposed first so that no request handler is still running when the policy
        // store, the audit and the settings fixture are disposed.
        await Server.DisposeAsync();
        Policy.Dispose();
        Audit.Dispose();
        Settings.Dispose();
    }

    /// <summary>Stands where the engine's state, key test, breaker, update, diagnostics and notifier sit.</summary>
    internal sealed class EngineDouble : IRpStateProvider, ICompanyKeyTester, ICompanyBreakerControl, IUpdatePostponeControl, IRpDiagnostics, IRpNotificationSource
    {
        /// <summary>The DIČ every tested key belongs to.</summary>
        public const string KeyDic = "2020123456";

        /// <summary>
        /// This event fires only through Raise; with no subscriber, Raise does nothing.
        /// </summary>
        public event EventHandler<IpcNotification>? NotificationRaised;

        /// <summary>
        /// This must be set before ResetAsync runs, because ResetAsync dereferences it with the
        /// null-forgiving operator.
        /// </summary>
        public SettingsChangeService? Service { get; set; }

        /// <summary>
        /// The default reply has the Unix epoch time, no company entries, a Warning disk level and
        /// a pending update; the read test asserts the last two of these.
        /// </summary>
        public GetStateResult State { get; set; } = new(DateTimeOffset.UnixEpoch, [], DiskLevel.Warning, UpdatePending: true);

        public List<string> BreakersReset { get; } = [];

        public Task<string?> ClearBreakerAsync(string companyId, CancellationToken cancellationToken)
        {
            BreakersReset.Add(companyId);
            return Task.FromResult<string?>(null);
        }

        public List<IpcNotification> Replay { get; } = [];

        public void Raise(IpcNotification notification) => NotificationRaised?.Invoke(this, notification);

        /// <summary>
        /// The snapshot copies Replay, so anything added after a subscription is not part of that
        /// subscription's replay.
        /// </summary>
        public IReadOnlyList<IpcNotification> GetReplaySnapshot() => [.. Replay];

        public Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken) => Task.FromResult(State);

        /// <summary>
        /// The reply is always three items: the service check, an OK key check for C1 and a failed
        /// key_missing check for C2. Any filtering by company is left to the server.
        /// </summary>
        public Task<RunConnectionCheckResult> RunConnectionCheckAsync(RunConnectionCheckRequest request, CancellationToken cancellationToken)
            => Task.FromResult(new RunConnectionCheckResult(
            [
                new(ConnectionCheckCodes.ServiceRunning, ConnectionCheckStatus.Ok, null, null, null),
                new(ConnectionCheckCodes.KeyValid, ConnectionCheckStatus.Ok, "C1", null, null),
                new(ConnectionCheckCodes.KeyValid, ConnectionCheckStatus.Failed, "C2", "key_missing", null),
            ]));

        /// <summary>
        /// The test always succeeds, echoes the requested mode and reports an identity whose DIČ is
        /// KeyDic.
        /// </summary>
        public Task<TestCompanyKeyResult> TestAsync(TestCompanyKeyRequest request, CancellationToken cancellationToken)
            => Task.FromResult(new TestCompanyKeyResult(true, null, request.ExpectedMode,
                new KeyIdentityInfo("Firma s.r.o.", KeyDic, ["0245:" + KeyDic], null), []));

        public Task<ResetBreakerResult> ResetAsync(string companyId, ChangeActor proposer, CancellationToken cancellationToken)
        {
            // The proposal or refusal comes from the shared change service and is passed through
            // unchanged.
            var proposed = Service!.ProposeBreakerReset(companyId, proposer);
            return Task.FromResult(new ResetBreakerResult(proposed.Proposal, proposed.RefusalCode));
        }

        public Task<PostponeUpdateResult> PostponeAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<DiscoverBranchesResult> DiscoverBranchesAsync(DiscoverBranchesRequest request, CancellationToken cancellationToken)
            => Task.FromResult(new DiscoverBranchesResult(true, true, [new DiscoveredBranch(Lanmedor.Contracts.ModuleId.PU, 2, true)]));
    }

    /// <summary>A caller identity fixed by the test; none at all when the principal is null.</summary>
    internal sealed class FixedIdentity(CallerPrincipal? principal) : ICallerIdentityProvider
    {
        /// <summary>
        /// A null principal throws an IOException, which makes the caller's identity unreadable for
        /// every connection.
        /// </summary>
        public CallerPrincipal GetCallerPrincipal(NamedPipeServerStream connection)
            => principal ?? throw new IOException("The caller token could not be read.");
    }
}
