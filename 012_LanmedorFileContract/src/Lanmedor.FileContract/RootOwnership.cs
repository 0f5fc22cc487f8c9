/*
 * Four ownership states of a root: unknown, acquiring, owned, or owned elsewhere.
 */
namespace Lanmedor.FileContract;

public enum RootOwnership {
    Unknown,
    Acquiring,
    Owned,
    OwnedElsewhere,
}
