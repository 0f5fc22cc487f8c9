using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;

namespace Lanmedor.Tray.Core.Setup;

/// <summary>
/// The tray's one loop-lifetime seam for the three <c>EffectiveSettings</c>-edit callers
/// (owner-ratified 2026-07-09 — not a DI refactor). The interactive loop turns primitives
/// (notify text, context lookups) into behavior the tray maintains; the "setup done" notice
/// must not move there wholesale, because any tray work run before the adopt gate would turn
/// adoptable IPC into tray-busy busy-listening (the Decision, Constraints §1).
///
/// Two jobs here are deliberately tray-ward, and only these two:
/// <list type="bullet">
///   <item><see cref="Record"/> — caches the connection-check result the moment the outcome
///     enum is auto-confirmed, on the IPC thread <b>before</b> the adopt gate. The checklist's
///     connection item is derived from this cache, and
///     the Decision's Constraints §1 forbids pushing the derivation into the service.</item>
///   <item><see cref="OpenAsync"/> — routes an open request to the tray-owned setup window,
///     or is a no-op when the process-owned tray component cannot exist (no such thing on
///     macOS). The parent shell's open-at-startup and the specific key-stage identification
///     are a different interface contract and are
///     deliberately not built here.</item>
/// </list>
/// </summary>
public sealed class SetupCoordinator : ObservableObject
{
	private Func<SetupWizardStart, CancellationToken, Task>? _open;

	/// <summary>
	/// The last non-busy `run_connection_check` result — the truth the checklist's
	/// connection item lags behind (Decision 2: a mode change is observed on the next
	/// re-read; this cache is what refreshes the item). Null reproduces the unchecked
	/// baseline.
	/// </summary>
	public RunConnectionCheckResult? LastCheck
	{
		get;
		private set => SetProperty(ref field, value);
	}

	public void Record(RunConnectionCheckResult result)
	{
		ArgumentNullException.ThrowIfNull(result);
		LastCheck = result;
	}

	public void Attach(Func<SetupWizardStart, CancellationToken, Task> open)
	{
		ArgumentNullException.ThrowIfNull(open);
		if (_open is not null)
			throw new InvalidOperationException("The setup opener is already attached.");
		_open = open;
	}

	/// <summary>
	/// No-op when nothing is attached — the macOS reality, where the tray component is
	/// Windows-only by process ownership (roadmap.md §Component 1b). The parent shell's
	/// "Start Setup…" item is a different caller with a different request and waits on its
	/// own interface contract.
	/// </summary>
	public Task OpenAsync(SetupWizardStart start, CancellationToken cancellationToken) =>
		_open?.Invoke(start, cancellationToken) ?? Task.CompletedTask;
}
