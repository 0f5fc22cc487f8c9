namespace Lanmedor.Core;

/// <summary>A folder of the contract's tree, or the file itself, is a junction, symbolic
/// link, or mount point: the tree is real folders and real files only, and a place
/// some party's files are expected in is not one where another party's files may
/// go.</summary>
public sealed class ReparsePointRefusedException : IOException
{
    /// <inheritdoc />
    public ReparsePointRefusedException()
        : base(
            "A folder or file of the ERP tree is a junction, symbolic link or mount point; " +
            "the operation was refused.")
    {
    }

    /// <inheritdoc />
    public ReparsePointRefusedException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public ReparsePointRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
