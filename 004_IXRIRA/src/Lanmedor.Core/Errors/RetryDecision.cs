namespace Lanmedor.Core.Errors;

/// <summary>
/// What the delivery row must become. Returned, not executed: core decides, the
/// caller owns the row.
/// </summary>
/// <param name="Action">What to do with the row.</param>
/// <param name="Delay">How long to wait before the next attempt.</param>
/// <param name="TransientAttempts">The transient attempt count the caller writes back.</param>
/// <param name="ReasonCode">
/// Non-null only on the cap-exhausted path, where it replaces the carried code
/// with <c>retry_cap_reached</c>.
/// </param>
public readonly record struct RetryDecision(
    RetryAction Action,
    TimeSpan Delay,
    int TransientAttempts,
    string? ReasonCode);

/// <summary>
/// Disposes of a row an answer from the gateway was received for (ENGINEERING §9.1).
///
/// <para>No <see cref="Rp.Core.Domain.DocumentState"/> is consulted anywhere
/// here: the class alone decides.</para>
/// </summary>
public sealed class RetryPolicy
{
    public RetryPolicy(int cap = DefaultCap)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(cap, MinCap);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(cap, MaxCap);
        Cap = cap;
    }

    public int Cap { get; }

    /// <summary>1m, 2m, 5m, 15m, 30m - WD1 §6, the taxonomy's term for the schedule.</summary>
    static readonly TimeSpan[] Schedule =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
    ];

    /// <summary>
    /// 1m, then the ladder, then 30m for every attempt beyond it - WD1 §6's
    /// <c>30m, 30m, 30m...</c>.
    /// </summary>
    public static TimeSpan Backoff(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempt, 1);
        return attempt <= Schedule.Length ? Schedule[attempt - 1] : Schedule[^1];
    }

    /// <summary>
    /// The cap the Transient arm reads when none is given.
    /// </summary>
    public const int DefaultCap = 340;

    /// <remarks>
    /// The bounds a configured cap must lie within.
    /// </remarks>
    public const int MinCap = 10;
    public const int MaxCap = 2000;

    /// <summary>
    /// What the cap-exhausted transition writes as its reason, in place of the
    /// last transient answer's code.
    /// </summary>
    public const string RetryCapReachedCode = "retry_cap_reached";

    /// <param name="answerClass">
    /// The class <see cref="ErrorClassifier.ClassifyResponse"/> or
    /// <see cref="ErrorClassifier.ClassifyTransportFailure"/> returned for the
    /// answer.
    /// </param>
    /// <param name="retryAfter">
    /// The delay the answer asked for, if any; a negative one is taken as zero.
    /// Without it the default backoff for attempt
    /// <paramref name="transientAttemptsSoFar"/>+1 applies.
    /// </param>
    public RetryDecision Decide(
        ErrorClass answerClass,
        int transientAttemptsSoFar,
        TimeSpan? retryAfter)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(transientAttemptsSoFar);

        switch (answerClass)
        {
            case ErrorClass.Accepted:
                return new RetryDecision(RetryAction.Complete, TimeSpan.Zero, transientAttemptsSoFar, null);
            case ErrorClass.Permanent:
                return new RetryDecision(RetryAction.MoveToError, TimeSpan.Zero, transientAttemptsSoFar, null);
            case ErrorClass.Configuration:
                return new RetryDecision(RetryAction.PauseCompany, TimeSpan.Zero, transientAttemptsSoFar, null);
            case ErrorClass.Transient:
                int next = transientAttemptsSoFar + 1;
                // Reaching the cap ends the retries with its own reason code.
                if (next >= Cap)
                    return new RetryDecision(RetryAction.MoveToError, TimeSpan.Zero, next, RetryCapReachedCode);

                // A negative Retry-After is taken as zero.
                var delay = retryAfter.HasValue
                    ? (retryAfter.Value < TimeSpan.Zero ? TimeSpan.Zero : retryAfter.Value)
                    : Backoff(next);
                return new RetryDecision(RetryAction.RetryLater, delay, next, null);

            default:
                throw new ArgumentOutOfRangeException(nameof(answerClass), answerClass, "Not a submit-answer class.");
        }
    }
}
