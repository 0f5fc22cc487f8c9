/*
 * Three outcomes of a claim: claimed, not claimed, or XML pending.
 */
namespace Lanmedor.FileContract;

public enum ClaimOutcome {
    Claimed,
    NotClaimed,
    XmlPending,
}
