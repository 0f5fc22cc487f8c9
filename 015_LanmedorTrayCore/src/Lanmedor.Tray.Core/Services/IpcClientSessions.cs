/*
 * Gives the tray a per-run session over the service pipe. Each Open builds a fresh
 * IpcConnectionSource and hands it to one session. The session passes that same source to its
 * settings-change client and its company-key probe, and calls it directly for the state, breaker,
 * change-log, branch-discovery and connection-check requests. Key tests and the
 * propose/confirm/cancel calls therefore share one source for the session's life, and disposing
 * the session disposes that source.
 */
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Settings;
using Lanmedor.Tray.Core.Wizard;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// One pipe connection for a whole settings session — IPC has no sequence number, so the
/// key probe and the change flow ride the same server instance (logged 2026-07-05; user-
/// gaps.md §1). Stateless over the source: the wizard opens a fresh session per run.
/// </summary>
public sealed class IpcServiceSessionFactory(
	Func<CancellationToken, Task<IpcClient>> connect,
	IPipeServerVerifier verifier) : IServiceSessionFactory
{
	/// <summary>
	/// Each call gets its own connection source, so one run's session never reuses another's. Only
	/// the connect delegate and the verifier are shared across sessions.
	/// </summary>
	public IServiceSession Open() => new IpcServiceSession(new IpcConnectionSource(connect), verifier);
}

/// <summary>
/// Sends each call to one of three holders of the same source: the probe for key tests, the
/// settings client for change and settings calls, and the source itself for the remaining requests.
/// </summary>
public sealed class IpcServiceSession : IServiceSession
{
	private readonly IpcConnectionSource _connection;
	private readonly IpcSettingsChangeClient _settings;
	private readonly IpcCompanyKeyProbe _probe;

	/// <summary>
	/// Both arguments are checked before either client is built, so a null throws here rather than
	/// inside a client constructor.
	/// </summary>
	public IpcServiceSession(IpcConnectionSource connection, IPipeServerVerifier verifier)
	{
		ArgumentNullException.ThrowIfNull(connection);
		ArgumentNullException.ThrowIfNull(verifier);
		_connection = connection;
		_settings = new IpcSettingsChangeClient(connection, verifier);
		_probe = new IpcCompanyKeyProbe(connection, verifier);
	}

	public Task<KeyTestOutcome> TestAsync(string companyId, string key, Lanmedor.Contracts.CompanyMode expectedMode, CancellationToken cancellationToken) =>
		_probe.TestAsync(companyId, key, expectedMode, cancellationToken);

	public Task<ProposeChangeResult> ProposeChangeAsync(ProposeChangeRequest request, CancellationToken cancellationToken) =>
		_settings.ProposeChangeAsync(request, cancellationToken);

	public Task<ProposeChangeResult> ProposeCompanyChangeAsync(ProposeCompanyChangeRequest request, CancellationToken cancellationToken) =>
		_settings.ProposeCompanyChangeAsync(request, cancellationToken);

	public Task<ConfirmChangeResult> ConfirmChangeAsync(ConfirmChangeRequest request, CancellationToken cancellationToken) =>
		_settings.ConfirmChangeAsync(request, cancellationToken);

	public Task<CancelChangeResult> CancelChangeAsync(CancelChangeRequest request, CancellationToken cancellationToken) =>
		_settings.CancelChangeAsync(request, cancellationToken);

	public Task<PostponeUpdateResult> PostponeUpdateAsync(CancellationToken cancellationToken) =>
		_settings.PostponeUpdateAsync(cancellationToken);

	public Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken) =>
		_settings.GetSettingsAsync(cancellationToken);

	/// <summary>
	/// These five requests fetch the client from the source on every call and forward without a
	/// server-identity check. The verifier is handed only to the settings client and the probe.
	/// </summary>
	public async Task<GetStateResult> GetStateAsync(CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.GetStateAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<ResetBreakerResult> ResetBreakerAsync(ResetBreakerRequest request, CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.ResetBreakerAsync(request, cancellationToken).ConfigureAwait(false);
	}

	public async Task<GetChangeLogPageResult> GetChangeLogPageAsync(GetChangeLogPageRequest request, CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.GetChangeLogPageAsync(request, cancellationToken).ConfigureAwait(false);
	}

	public async Task<DiscoverBranchesResult> DiscoverBranchesAsync(DiscoverBranchesRequest request, CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.DiscoverBranchesAsync(request, cancellationToken).ConfigureAwait(false);
	}

	public async Task<RunConnectionCheckResult> RunConnectionCheckAsync(RunConnectionCheckRequest request, CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.RunConnectionCheckAsync(request, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Disposal goes to the shared source alone. The settings client holds only that source and the
	/// verifier, so it needs no cleanup of its own.
	/// </summary>
	public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
