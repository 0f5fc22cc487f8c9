namespace Lanmedor.Core;

/// <summary>A rename on a network share found the folder it targeted resolved outside
/// the folder it was checked against, so the operation was stopped.</summary>
public sealed class UncConfinementViolationException : IOException
{
    /// <inheritdoc />
    public UncConfinementViolationException()
        : base(
            "A rename on a network share resolved outside the folder it was checked against; " +
            "the operation was stopped.")
    {
    }

    /// <inheritdoc />
    public UncConfinementViolationException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public UncConfinementViolationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
