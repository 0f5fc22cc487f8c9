namespace Lanmedor.Api.Transport;

/// <summary>Raised when a response body stays idle longer than the configured timeout.</summary>
public sealed class BodyIdleTimeoutException : TimeoutException
{
    /// <summary>
    /// Derives from TimeoutException, so handlers catching TimeoutException also catch this.
    /// </summary>
    public BodyIdleTimeoutException()
        : base("The response body was idle for longer than the configured timeout.")
    {
    }

    public BodyIdleTimeoutException(string message)
        : base(message)
    {
    }

    public BodyIdleTimeoutException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
