
/*
 * Bundles claimed items with the diagnostics reported alongside them, both read-only.
 */
namespace Lanmedor.FileContract;

public sealed record ClaimRecovery(IReadOnlyList<ClaimedItem> Items, IReadOnlyList<FileDiagnostic> Problems);
