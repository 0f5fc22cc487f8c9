using Lanmedor.Ipc;
using Lanmedor.Settings;

namespace Lanmedor.Tray.Core.Settings;

/// <summary>
/// The propose→confirm→cancel flow (NOT an edit — the contract reserves that word for the
/// parliament transaction). The double is <b>load-bearing</b>: the proposal and its summary
/// hash come from THIS session's own <c>propose_change</c> call; nothing borrowed from
/// display rows is ever confirmed, and the loop confirms exactly what the summary showed.
///
/// The change class and every side effect are the service's business (§8); this layer
/// carries the summary and the hash, nothing more — preflight and classification own the
/// locks and the rejections (protected paths, occupied, budget).
/// </summary>
public sealed class ChangeSession(ISettingsChangeClient client)
{
	private ChangeProposal? _proposal;
	public ChangeSessionState State { get; private set; }

	public IReadOnlyList<SummaryLine> Summary => _proposal?.Summary ?? [];
	public string? SummaryHash => _proposal?.SummaryHash;

	/// <summary>
	/// Follows a recovery outcome that has ALREADY performed its own
	/// <c>propose_change</c> and handed the service-built proposal back — the single
	/// UI-flow double ((b) in the ratification: <c>summary_hash</c> is the service's
	/// canonical hash; confirming the bool with the summary sample would be a self-built,
	/// self-confirmed change). The service compares only — no new side effect, bounded by
	/// the proposals-per-60s ledger like any other propose; an idempotent no-op macro yields
	/// no proposal and a refusal instead (no bare bool anywhere).
	/// </summary>
	public bool Adopt(ResetBreakerResult result)
	{
		ArgumentNullException.ThrowIfNull(result);
		if (State != ChangeSessionState.NotProposed)
			throw new InvalidOperationException("Only a session with no proposal yet can adopt one.");
		var proposal = result.Proposal;
		if (proposal is null)
		{
			RefusalCode = result.RefusalCode;
			State = ChangeSessionState.Refused;
			return false;
		}
		_proposal = proposal;
		RefusalCode = null;
		State = ChangeSessionState.AwaitingConfirmation;
		return true;
	}

	/// <summary>
	/// The refusal triple from the last <c>propose_change</c>: a stable
	/// <see cref="RefusalCode"/> (display mapping, §13), the single-token
	/// <see cref="Errors"/> expected-vs-actual view, and the tray-composed
	/// <c>detail</c> the mapping appends for the seven ratified codes.
	/// </summary>
	public IReadOnlyList<SettingsError> Errors { get; private set; } = [];
	public string? RefusalCode { get; private set; }

	public async Task<bool> ProposeAsync(ProposeChangeRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		var result = await client.ProposeChangeAsync(request, cancellationToken).ConfigureAwait(false);
		return Take(result);
	}

	/// <summary>
	/// The structured companies-macro proposal: the service normalizes and
	/// validates the whole intended company set — auth/branch pairing, per-scan-root
	/// foreign-owner refusal, at-most-one inbox match — and the tray renders only the
	/// service's own summary. The wizard client unwraps the envelope to the same
	/// propose/confirm/cancel door a single-company surface keys off.
	/// </summary>
	public async Task<bool> ProposeCompanyAsync(ProposeCompanyChangeRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(request);
		var result = await client.ProposeCompanyChangeAsync(request, cancellationToken).ConfigureAwait(false);
		return Take(result);
	}

	private bool Take(ProposeChangeResult result)
	{
		var proposal = result.Proposal;
		if (proposal is null)
		{
			_proposal = null;
			RefusalCode = result.RefusalCode;
			Errors = result.Errors ?? [];
			State = ChangeSessionState.Refused;
			return false;
		}
		_proposal = proposal;
		RefusalCode = null;
		Errors = [];
		State = ChangeSessionState.AwaitingConfirmation;
		return true;
	}

	/// <summary>
	/// Confirms the <i>last proposed</i> summary — the loop's confirm gate has been shown
	/// exactly those rows. A refused confirm is a terminal refusal of this session: the
	/// proposal is dead and <see cref="Summary"/> collapses to empty, so a retry display can
	/// only render a fresh proposal's rows (both engines pinned:
	/// <c>Confirm_refusal_…_refreshes_the_surfaced_summary</c>).
	/// </summary>
	public async Task<ConfirmChangeResult> ConfirmAsync(CancellationToken cancellationToken)
	{
		if (State != ChangeSessionState.AwaitingConfirmation || _proposal is not { } proposal)
		{
			RefusalCode = "wizard_confirm_without_proposal";
			return new ConfirmChangeResult(null, "wizard_confirm_without_proposal");
		}
		var result = await client.ConfirmChangeAsync(
			new ConfirmChangeRequest(proposal.ChangeId, proposal.SummaryHash), cancellationToken).ConfigureAwait(false);
		RefusalCode = result.RefusalCode;
		if (result.SettingsVersion is not null)
		{
			State = ChangeSessionState.Applied;
		}
		else
		{
			_proposal = null;
			State = ChangeSessionState.Refused;
		}
		return result;
	}

	public async Task CancelAsync(CancellationToken cancellationToken)
	{
		var proposal = _proposal;
		if (proposal is not null)
			await client.CancelChangeAsync(new CancelChangeRequest(proposal.ChangeId), cancellationToken).ConfigureAwait(false);
		_proposal = null;
		State = ChangeSessionState.Cancelled;
	}
}
