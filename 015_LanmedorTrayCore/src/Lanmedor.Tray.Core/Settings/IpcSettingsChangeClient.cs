/*
 * Carries settings reads and the propose, confirm, cancel and postpone calls over the pipe. Every
 * method awaits the client from the shared connection source, then forwards the request unchanged.
 * Only the two propose methods add a step, and only when the request carries key changes. In that
 * case they first check the pipe server's identity with the verifier, and an untrusted verdict
 * comes back as a refused proposal without the request being sent.
 */
using Lanmedor.Ipc;
using Lanmedor.Settings;

namespace Lanmedor.Tray.Core.Settings;

public sealed class IpcSettingsChangeClient(IpcConnectionSource connection, IPipeServerVerifier verifier)
	: ISettingsChangeClient
{
	/// <summary>
	/// Null arguments throw at construction rather than at the first call.
	/// </summary>
	private readonly IpcConnectionSource _connection =
		connection ?? throw new ArgumentNullException(nameof(connection));

	private readonly IPipeServerVerifier _verifier =
		verifier ?? throw new ArgumentNullException(nameof(verifier));

	/// <summary>
	/// key-changes crossing the pipe gate on the service's server identity FIRST — a foreign process
	/// holding the well-known name must not receive rp_key bytes (user-gaps.md §10). No key lines, no
	/// gate (idle polling stays unblocked).
	/// </summary>
	public async Task<ProposeChangeResult> ProposeChangeAsync(ProposeChangeRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		// A request with zero key changes skips VerifyServer entirely. A request with even one key
		// change is verified before anything is sent.
		if (request.KeyChanges.Count > 0)
		{
			var verdict = client.VerifyServer(_verifier);
			// An untrusted verdict becomes a result with no proposal and no errors. It carries the
			// verdict's refusal code, or ipc_server_untrusted when the verdict gives none, and
			// ChangeSession records it as Refused.
			if (!verdict.Trusted)
				return new ProposeChangeResult(null, verdict.RefusalCode ?? "ipc_server_untrusted", []);
		}
		return await client.ProposeChangeAsync(request, cancellationToken).ConfigureAwait(false);
	}

	/// <inheritdoc cref="ProposeChangeAsync(ProposeChangeRequest, CancellationToken)"/>
	public async Task<ProposeChangeResult> ProposeCompanyChangeAsync(ProposeCompanyChangeRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		// Same gate as ProposeChangeAsync: a company change carrying key changes is verified
		// first, and one without them goes straight through.
		if (request.KeyChanges.Count > 0)
		{
			var verdict = client.VerifyServer(_verifier);
			if (!verdict.Trusted)
				return new ProposeChangeResult(null, verdict.RefusalCode ?? "ipc_server_untrusted", []);
		}
		return await client.ProposeCompanyChangeAsync(request, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Confirm and cancel forward without the verification step. The change id and summary hash
	/// come from the caller.
	/// </summary>
	public async Task<ConfirmChangeResult> ConfirmChangeAsync(ConfirmChangeRequest request, CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.ConfirmChangeAsync(request, cancellationToken).ConfigureAwait(false);
	}

	public async Task<CancelChangeResult> CancelChangeAsync(CancelChangeRequest request, CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.CancelChangeAsync(request, cancellationToken).ConfigureAwait(false);
	}

	public async Task<PostponeUpdateResult> PostponeUpdateAsync(CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.PostponeUpdateAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<GetSettingsResult> GetSettingsAsync(CancellationToken cancellationToken)
	{
		var client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
		return await client.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
	}
}
