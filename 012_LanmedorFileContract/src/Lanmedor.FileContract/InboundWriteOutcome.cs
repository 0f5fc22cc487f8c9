/*
 * Two outcomes of an inbound write: written now, or already present.
 */
namespace Lanmedor.FileContract;

public enum InboundWriteOutcome {
    Written,
    AlreadyPresent,
}
