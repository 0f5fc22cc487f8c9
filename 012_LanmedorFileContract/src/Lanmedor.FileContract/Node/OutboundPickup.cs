
/*
 * Runs one pickup pass: it scans for outbound candidates, claims each in turn and sorts the
 * results into claimed items, XML-pending items and faults. Claimed candidates are reported back
 * to the scanner, and candidates whose claim names a fault are deferred through it.
 */
namespace Lanmedor.FileContract;

public sealed class OutboundPickup
{
    private readonly OutboundScanner _scanner;
    private readonly ClaimService _claims;

    public OutboundPickup(OutboundScanner scanner, ClaimService claims)
    {
        ArgumentNullException.ThrowIfNull(scanner);
        ArgumentNullException.ThrowIfNull(claims);
        _scanner = scanner;
        _claims = claims;
    }

    public async Task<OutboundPickupResult> PickUpAsync(CancellationToken cancellationToken)
    {
        OutboundScan scan = await _scanner.ScanAsync(cancellationToken).ConfigureAwait(false);
        List<ClaimedItem> claimed = [];
        List<ClaimedItem> pending = [];
        // Starts from a copy of the scan's own faults, so claim faults are appended after them.
        List<FileDiagnostic> faults = [.. scan.Faults];
        foreach (OutboundCandidate candidate in scan.Candidates)
        {
            ClaimResult result = await _claims.ClaimAsync(candidate, cancellationToken).ConfigureAwait(false);
            switch (result.Outcome)
            {
                // Because of the when guards, a Claimed or XmlPending result with a null item
                // falls through to default and is reported as a fault.
                case ClaimOutcome.Claimed when result.Item is not null:
                    claimed.Add(result.Item);
                    _scanner.RememberClaimedWithoutManifest(candidate);
                    break;
                case ClaimOutcome.XmlPending when result.Item is not null:
                    pending.Add(result.Item);
                    // A pending item can still carry a confinement fault; it stays pending and is
                    // also reported.
                    if (result.Fault == FileFaultKind.UncConfinementViolation)
                        faults.Add(new FileDiagnostic(
                            "unc_confinement_violation",
                            candidate.Branch,
                            Path.GetFileName(candidate.XmlPath)));
                    break;
                default:
                    // Every default case records a fault, coded as Other when the result names
                    // none; the file name comes from the manifest path, else the XML path.
                    if (result.Fault is not null)
                        _scanner.Defer(candidate);

                    faults.Add(new FileDiagnostic(
                        FileFaultClassifier.Code(result.Fault ?? FileFaultKind.Other),
                        candidate.Branch,
                        Path.GetFileName(candidate.ManifestPath ?? candidate.XmlPath)));
                    break;
            }
        }

        return new OutboundPickupResult(claimed, pending, scan.Diagnostics, faults, scan.Cleared);
    }
}
