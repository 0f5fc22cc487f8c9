namespace Lanmedor.Core;

/// <summary>A capped read met a file larger than its cap; the file was not read.</summary>
public sealed class FileTooLargeException : IOException
{
    /// <inheritdoc />
    public FileTooLargeException()
        : base("The file is larger than the read cap.")
    {
    }

    /// <inheritdoc />
    public FileTooLargeException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public FileTooLargeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
