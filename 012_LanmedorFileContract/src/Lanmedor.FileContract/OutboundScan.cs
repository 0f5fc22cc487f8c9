using Lanmedor.Core;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>A file in an outbound masters folder that cannot be proven to belong, or to name a contract.</summary>
/// <remarks>
/// Diagnostic and fail-closed: the file is reported, not moved.
/// </remarks>
public sealed record FileDiagnostic(string Code, ErpBranch? Branch, string? FileName = null);

/// <summary>
/// One outbound scan of the masters folders: every pair found waiting, and the anomalies found along the way.
/// </summary>
/// <param name="Candidates">Unclaimed pairs, one per manifest — and one per XML that has no manifest of its own yet.</param>
/// <param name="Diagnostics">Fail-closed findings about files that cannot be proven to belong.</param>
/// <param name="Faults">The scan's findings about items it has already claimed.</param>
/// <param name="Cleared">Earlier findings that a complete scan no longer observes; <c>null</c> when none are reported.</param>
public sealed record OutboundScan(
    IReadOnlyList<OutboundCandidate> Candidates,
    IReadOnlyList<FileDiagnostic> Diagnostics,
    IReadOnlyList<FileDiagnostic> Faults,
    IReadOnlyList<FileDiagnostic>? Cleared = null);
