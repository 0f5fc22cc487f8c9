
/*
 * Holds one pickup pass's outcome; Cleared defaults to null when not supplied.
 */
namespace Lanmedor.FileContract;

public sealed record OutboundPickupResult(
    IReadOnlyList<ClaimedItem> Claimed,
    IReadOnlyList<ClaimedItem> XmlPending,
    IReadOnlyList<FileDiagnostic> Diagnostics,
    IReadOnlyList<FileDiagnostic> Faults,
    IReadOnlyList<FileDiagnostic>? Cleared = null);
