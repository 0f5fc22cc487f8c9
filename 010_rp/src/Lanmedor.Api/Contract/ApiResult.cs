using Lanmedor.Core.Errors;

namespace Lanmedor.Api;

/// <summary>
/// Every method returns this instead of throwing for an API-level outcome — the classification,
/// status, retry hint, and payload travel with the value.
/// </summary>
public sealed record ApiResult<T> where T : class
{
    /// <summary>THE outcome.</summary>
    public required Classification Classification { get; init; }

    /// <summary>HTTP status, when one came back.</summary>
    public int? HttpStatus { get; init; }

    /// <summary>Payload on <see cref="ErrorClass.Accepted"/>.</summary>
    public T? Value { get; init; }

    /// <summary>How long the last serving layer says to wait before re-firing.</summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>The structured error body fields when the class is determined by them.</summary>
    public ApiErrorDetail? Error { get; init; }

    /// <summary>Parsed <c>data.server_time</c> / <c>Date</c> observation.</summary>
    public ServerDateObservation? ServerDate { get; init; }

    /// <summary>True for a plan-limit refusal — "retry after rollover", not "error".</summary>
    public bool IsNotServed { get; init; }

    /// <summary>True for a trial-limit refusal — the company's OWN quota; distinct from plan ceilings.</summary>
    public bool IsLocalThrottle { get; init; }

    /// <summary>Transport sub-reason (see <see cref="TransportFailure"/>).</summary>
    public TransportFailure Transport { get; init; }

    /// <summary>true iff the service will treat the submission as received.</summary>
    public bool IsAccepted => Classification.Class == ErrorClass.Accepted;

    public ApiResult() { }
}
