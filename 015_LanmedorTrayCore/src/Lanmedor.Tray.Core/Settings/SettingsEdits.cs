using Lanmedor.Contracts.Settings;

namespace Lanmedor.Tray.Core.Settings;

/// <summary>
/// Field-edit construction over the safe-surface classes (§1). Pure functions
/// over the next-boot document — no IPC, no file writes: the change door (propose_change)
/// and confirm_change own atomicity, refusals, and backoff.
///
/// Deliberate exclusions from the safe surface:
/// - <c>PendingRoot</c> is never cleared by the tray. A tray "cancel pending root" affordance
///   would be a second queue-discard entry point carrying the #283 problem out of the
///   service; until product accepts a daemon-backed discard, "Change Folder" on a live
///   root is a write-and-tell-to-restart notice, full stop.
/// - The scan POST family stays read-only in v1 (§2): no manual "scan now" affordance.
/// </summary>
public static class SettingsEdits
{
	/// <summary>
	/// Writes a folder change into the document: onto pending_root when a root is live,
	/// straight onto root while bootstrap is pending (boot 1 adopts it).
	/// </summary>
	public static RpSettingsV1 WithRoot(this RpSettingsV1 current, string newRoot)
	{
		ArgumentNullException.ThrowIfNull(current);
		ArgumentException.ThrowIfNullOrWhiteSpace(newRoot);
		return current.Root is not null
			? current with { PendingRoot = newRoot }
			: current with { Root = newRoot };
	}

	public static bool RestartNeeded(RpSettingsV1 current)
	{
		ArgumentNullException.ThrowIfNull(current);
		return current.PendingRoot is not null;
	}

	public static RpSettingsV1 WithDiskThresholds(this RpSettingsV1 current, DiskSettingsV1 thresholds)
	{
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(thresholds);
		return current with { Disk = thresholds };
	}

	public static RpSettingsV1 WithUpdateWindow(this RpSettingsV1 current, UpdateSettingsV1 window)
	{
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(window);
		return current with { Update = window };
	}

	/// <summary>
	/// Replaces the routing table. The per-rule Q-path half (does the catalog carry the
	/// Q above) happens at draft assembly; the engine re-checks the full contract at
	/// next boot regardless.
	/// </summary>
	public static RpSettingsV1 WithRouting(this RpSettingsV1 current, IReadOnlyList<RoutingRuleV1> routing)
	{
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(routing);
		return current with { Routing = routing };
	}

	/// <summary>The manifest-write toggle: presence of the v1 section is the flag (§13).</summary>
	public static RpSettingsV1 WithInboundManifest(this RpSettingsV1 current, bool writeManifest)
	{
		ArgumentNullException.ThrowIfNull(current);
		return current with { Inbound = writeManifest ? new InboundSettingsV1 { WriteManifest = true } : null };
	}

	/// <summary>
	/// The advanced pair plus the documented process-restart knobs
	/// (§12: §4.1 constants named in the card), written as given.
	/// </summary>
	public static RpSettingsV1 WithAdvanced(
		this RpSettingsV1 current,
		int scanIntervalSeconds,
		int retryCap,
		int sseMaxCompanies)
	{
		ArgumentNullException.ThrowIfNull(current);
		return current with
		{
			ScanIntervalSeconds = scanIntervalSeconds,
			RetryCap = retryCap,
			SseMaxCompanies = sseMaxCompanies,
		};
	}
}
