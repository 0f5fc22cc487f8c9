using Lanmedor.Contracts.Settings;
using Lanmedor.Tray.Core.Presenters;

namespace Lanmedor.Tray.Core.Setup;

/// <summary>
/// The custom checklist setup page (owner-ratified 2026-07-09): the
/// setup page the original roadmap assumed. Everything is re-derived from the externally
/// visible states named in that decision's <i>Derived from</i> paragraph (§ "the ten
/// UxEvaluator-produced state facts") — this type holds no cache and no latch, so the same
/// inputs always reproduce the same surface a relaunch would.
/// </summary>
public sealed record SetupChecklistItem(SetupItem Item, SetupItemState State, bool IsAvailable)
{
	public bool IsDone => State == SetupItemState.Done;
}

/// <summary>
/// Presentation rules for the checklist page. All inputs are already-observed truth — the
/// tray IPC full-settings read (owner-ratified option c), the read-only state snapshot,
/// and the lagged connection-check proof — so this evaluator makes no service calls and
/// decides nothing a relaunch would not decide the same way.
/// </summary>
public static class SetupChecklist
{
	public static IReadOnlyList<SetupChecklistItem> Evaluate(
		RpSettingsV1? settings,
		TrayStatus status,
		Lanmedor.Ipc.RunConnectionCheckResult? lastCheck)
	{
		ArgumentNullException.ThrowIfNull(status);

		var hasRoot = HasRoot(settings);
		var hasCompanies = (settings?.Companies is { Count: > 0 });
		// Root and companies alone are not the whole-setup gate: a rejected key stage (Invalid,
		// NotMerged, Unreadable) leaves both written and every service fact up — no disk
		// refusal, no empty company set — and would otherwise show a green setup next to a
		// broken result. Requiring the LAGGED proof makes the "setup done" notice and its silent
		// re-evaluation close that hole; forgetting all keys drops both facts at once.
		var hasPassedConnectionCheck = hasRoot && hasCompanies
			&& ConnectionCheckGate.Passed(lastCheck);

		// Positive facts only, so the already-ratified recovery branches remain structural
		// Current items (lexically ordered): no root = Root, no companies = Companies, and
		// root plus companies without a matching proof = ConnectionCheck.
		bool[] done = [hasRoot, hasCompanies, hasPassedConnectionCheck];
		var items = new List<SetupChecklistItem>(3);
		var currentClaimed = false;

		foreach (var item in Enum.GetValues<SetupItem>())
		{
			var state = done[(int)item]
				? SetupItemState.Done
				: currentClaimed ? SetupItemState.Pending : SetupItemState.Current;
			currentClaimed |= state == SetupItemState.Current;

			items.Add(new SetupChecklistItem(item, state,
				// The connection check is only offered once a root and companies exist.
				item != SetupItem.ConnectionCheck || hasRoot && hasCompanies));
		}
		return items;
	}

	/// <summary>The setup gate's own definition of "a root" — shared with the presenter's disk probe.</summary>
	public static bool HasRoot(RpSettingsV1? settings) => !string.IsNullOrWhiteSpace(settings?.Root);

	public static int DoneCount(IReadOnlyList<SetupChecklistItem> items)
	{
		ArgumentNullException.ThrowIfNull(items);
		return items.Count(i => i.IsDone);
	}

	/// <summary>Whether every checklist item is done.</summary>
	public static bool IsComplete(RpSettingsV1? settings, TrayStatus status, Lanmedor.Ipc.RunConnectionCheckResult? lastCheck) =>
		Evaluate(settings, status, lastCheck).All(i => i.IsDone);
}
