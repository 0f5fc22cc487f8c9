namespace Lanmedor.Tray.Core.Setup;

/// <summary>
/// First-run bookkeeping — grep-audited: only two first-run flags exist
/// (docs/user-gaps.md §3). "Done" booleans, not a count: attempt counts are the stage's
/// business (<c>FirstRunStage.AttemptCount</c>). <c>Language</c> is intentionally absent:
/// that axis is the shell's local file by the 2026-07-02 amendment — a third copy would
/// be an overwrite hazard.
///
/// <c>SetupPromptShown</c> is a one-shot latch ONLY (the nag after 3 dismissals): it
/// never retriggers — the user has the notice's "Run setup…" action and the menu, and the
/// guarantee "RemindLater never schedules a retry" (FirstRunFlowTests) is what keeps
/// dismissal from opening an endless modal loop against pollers.
/// </summary>
public sealed record FirstRunFlags(bool SetupCompleted, bool SetupPromptShown)
{
	/// <summary>
	/// Both flags are false: the state before any first-run step has run. InMemoryFirstRunStore
	/// also starts from this value.
	/// </summary>
	public static readonly FirstRunFlags Default = new(false, false);
}

/// <summary>
/// Where <c>first_run.json</c> lives (the AppData tray-local blob's only reader is the
/// tray; the service grep-audit in step B5 stands). Save failure degrades to
/// "prompt again next launch" — idempotent and harmless (§3). The durable
/// implementation wraps <c>SettingsFileStore.SaveTrayLocalAsync</c>; in-memory for tests.
/// </summary>
public interface IFirstRunStore
{
	Task<FirstRunFlags> LoadAsync(CancellationToken cancellationToken);
	Task SaveAsync(FirstRunFlags flags, CancellationToken cancellationToken);
}

public sealed class InMemoryFirstRunStore : IFirstRunStore
{
	/// <summary>
	/// Replaced whole on each save. Since the record is immutable, a caller holding an earlier
	/// value keeps seeing the old flags.
	/// </summary>
	public FirstRunFlags Current { get; private set; } = FirstRunFlags.Default;
	/// <summary>
	/// Counts every accepted SaveAsync call, including one that writes unchanged flags, so tests
	/// can assert how often state was persisted.
	/// </summary>
	public int Saves { get; private set; }

	public Task<FirstRunFlags> LoadAsync(CancellationToken cancellationToken) =>
		Task.FromResult(Current);

	public Task SaveAsync(FirstRunFlags flags, CancellationToken cancellationToken)
	{
		// A null argument throws before Current or Saves change.
		ArgumentNullException.ThrowIfNull(flags);
		Current = flags;
		Saves++;
		return Task.CompletedTask;
	}
}
