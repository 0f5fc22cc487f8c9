namespace Lanmedor.Core;

/// <summary>A guarded operation named a path that is outside both the confinement root and
/// the process-owned data root — not merely an operation on a reparse point judged
/// by its chain, but a path the process has no business at: something whose full
/// path is beside the root rather than under it.</summary>
public sealed class PathOutsideRootsRefusedException : IOException
{
    /// <inheritdoc />
    public PathOutsideRootsRefusedException()
        : base(
            "A file operation targeted a path outside the ERP root and the RP data root; " +
            "the operation was refused.")
    {
    }

    /// <inheritdoc />
    public PathOutsideRootsRefusedException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public PathOutsideRootsRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
