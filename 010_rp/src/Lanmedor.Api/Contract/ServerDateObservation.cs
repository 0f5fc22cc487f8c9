namespace Lanmedor.Api;

/// <summary>A date read from a response's <c>Date</c> header plus when it arrived locally.</summary>
public sealed record ServerDateObservation(DateTimeOffset ServerDateUtc, DateTimeOffset LocalReceivedUtc)
{
    /// <summary>local clock minus server clock — positive means the local clock is fast.</summary>
    public TimeSpan Skew => LocalReceivedUtc - ServerDateUtc;
}
