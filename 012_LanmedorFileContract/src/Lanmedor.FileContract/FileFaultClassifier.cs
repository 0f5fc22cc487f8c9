using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>
/// Names what an I/O fault is, for the STATUS channel. Windows <c>ERROR_DISK_FULL</c> and
/// <c>ERROR_HANDLE_DISK_FULL</c> are the two codes an unnumbered retry loop spins on forever
/// in exactly the way quota protection exists to stop. Note <c>ERROR_LOCK_VIOLATION</c> is 33,
/// not 35.
/// </summary>
public static class FileFaultClassifier
{
    // FACILITY_WIN32 with the failure bit set. Tells a winerror HRESULT apart from a bare
    // POSIX errno.
    private const int FacilityWin32 = unchecked((int)0x8007_0000);

    /// <summary>True when the exception describes a file-system fault an operator can act on.</summary>
    public static bool TryClassify(Exception exception, out FileFaultKind kind)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The first matching case wins, so the specific IOException subtypes must stay above the
        // IOException case or they collapse to an HRESULT lookup.
        switch (exception)
        {
            case ReparsePointRefusedException:
                // Named before the IOException case below, so the refusal does not degrade to
                // the generic io_error.
                kind = FileFaultKind.ReparsePointRefused;
                return true;
            case UncConfinementViolationException:
                // RP-5 chk-05-02: the protocol path refuses UNC, and must name the refusal.
                kind = FileFaultKind.UncConfinementViolation;
                return true;
            case PathOutsideRootsRefusedException:
                // A boundary refusal, not a disk fault: the path is reachable but outside the
                // roots (writer-rule 11.5). AccessDenied is the closest of fileFault's values
                // and names what the operator can act on.
                kind = FileFaultKind.AccessDenied;
                return true;
            case UnauthorizedAccessException:
                kind = FileFaultKind.AccessDenied;
                return true;
            case DirectoryNotFoundException or DriveNotFoundException:
                // Derived from IOException, so named before it; also the typed
                // submit_root_offline refusal (§4.5). Nothing is missing about the file, so
                // this sends an operator to the transport directory.
                kind = FileFaultKind.PathUnavailable;
                return true;
            case FileNotFoundException:
                // Read as a missing destination directory, so a path_unavailable.
                kind = FileFaultKind.PathUnavailable;
                return true;
            case IOException io:
                kind = Classify(io.HResult);
                return true;
            // Only non-I/O exceptions return false, so a caller's "when TryClassify" filter lets
            // them propagate.
            default:
                kind = FileFaultKind.Other;
                return false;
        }
    }

    /// <summary>The closed STATUS spelling (§4.3). Unknown values are refused.</summary>
    public static string Code(this FileFaultKind kind) => kind switch
    {
        FileFaultKind.DiskFull => "disk_full",
        FileFaultKind.AccessDenied => "access_denied",
        FileFaultKind.Locked => "file_locked",
        FileFaultKind.PathUnavailable => "path_unavailable",
        FileFaultKind.CrossDevice => "cross_device",
        FileFaultKind.Other => "io_error",
        FileFaultKind.ReparsePointRefused => "reparse_point_refused",
        FileFaultKind.UncConfinementViolation => "unc_confinement_violation",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    private static FileFaultKind Classify(int hresult)
    {
        // Example: 0x80070070 masked with 0xFFFF0000 gives 0x80070000, so the low word 0x70 = 112
        // is read as a Win32 code, DiskFull.
        if ((hresult & unchecked((int)0xFFFF_0000)) == FacilityWin32)
        {
            return (hresult & 0xFFFF) switch
            {
                39 or 112 => FileFaultKind.DiskFull,        // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
                5 => FileFaultKind.AccessDenied,            // ERROR_ACCESS_DENIED
                32 or 33 => FileFaultKind.Locked,           // sharing / lock violation
                17 => FileFaultKind.CrossDevice,            // ERROR_NOT_SAME_DEVICE
                2 or 3 or 15 or 21 or 53 or 64 or 67 => FileFaultKind.PathUnavailable,
                _ => FileFaultKind.Other,
            };
        }

        // Without the Win32 facility the whole value is matched as a bare number, so 28 is
        // DiskFull.
        return hresult switch
        {
            28 or 122 => FileFaultKind.DiskFull,            // ENOSPC, EDQUOT
            1 or 13 => FileFaultKind.AccessDenied,          // EPERM, EACCES
            18 => FileFaultKind.CrossDevice,                // EXDEV
            2 or 116 => FileFaultKind.PathUnavailable,      // ENOENT, ESTALE
            _ => FileFaultKind.Other,
        };
    }
}
