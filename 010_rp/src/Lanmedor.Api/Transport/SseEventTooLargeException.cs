namespace Lanmedor.Api.Transport;

/// <summary>Raised when a server-sent event exceeds the per-event size cap.</summary>
public sealed class SseEventTooLargeException : IOException
{
    /// <summary>
    /// Derives from IOException, so it reaches handlers the same way other stream read failures do.
    /// </summary>
    public SseEventTooLargeException()
        : base("A server-sent event exceeded the per-event size cap.")
    {
    }

    public SseEventTooLargeException(string message)
        : base(message)
    {
    }

    public SseEventTooLargeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
