using Lanmedor.Contracts.Frame;

namespace Lanmedor.Api;

/// <summary>How <see cref="RpApiClient"/> reaches the server and paces itself.</summary>
public sealed record RpApiOptions
{
    /// <summary>The server's base address; the <c>/rp/v1</c> paths are resolved against it.</summary>
    public Uri BaseUrl { get; init; } = new(HttpChannelContract.DefaultServerUrl);

    /// <summary>Requests per minute for the whole installation.</summary>
    public int InstallationRequestsPerMinute { get; init; } = 480;

    /// <summary>The share of each server bucket a key may spend.</summary>
    public double KeyBudgetFraction { get; init; } = 0.9;

    /// <summary>Event-stream opens per key and hour.</summary>
    public int SseMaxOpensPerHour { get; init; } = 50;

    /// <summary>How long the answer's headers may take once the request is sent.</summary>
    public TimeSpan HeadTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long an answer's body (or the event stream) may stay silent.</summary>
    public TimeSpan BodyIdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How long one slice of a request body may take to drain.</summary>
    public TimeSpan WriteIdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The largest server-sent event accepted.</summary>
    public int SseMaxEventBytes { get; init; } = 64 * 1024;
}
