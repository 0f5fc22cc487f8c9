/*
 * Eight categories into which file-system faults are sorted, disk full through UNC confinement.
 */
namespace Lanmedor.FileContract;

public enum FileFaultKind {
    DiskFull,
    AccessDenied,
    Locked,
    PathUnavailable,
    CrossDevice,
    Other,
    ReparsePointRefused,
    UncConfinementViolation,
}
