/*
 * Two enums: the kind of an acknowledgement file and its tracking state.
 */
namespace Lanmedor.FileContract;

public enum AckKind {
    InboundInvoice,
    StatusFile,
}

public enum AckState {
    Pending,
    Acknowledged,
    Missing,
}
