namespace Lanmedor.Api.Limits;

/// <summary>
/// The live <see cref="InstallationRateLimiter"/> plus <see cref="KeyBudgets"/> pair the
/// handler surface draws from, built from the configured budgets.
/// </summary>
public sealed class ApiRateState
{
    /// <summary>A rate state over <paramref name="time"/> with the given budgets.</summary>
    public ApiRateState(
        TimeProvider time,
        int installationRequestsPerMinute,
        double keyBudgetFraction,
        int sseMaxOpensPerHour)
    {
        ArgumentNullException.ThrowIfNull(time);
        // The three values are kept so Matches can compare them against options; Limiter and
        // Budgets are built from the same values.
        InstallationRequestsPerMinute = installationRequestsPerMinute;
        KeyBudgetFraction = keyBudgetFraction;
        SseMaxOpensPerHour = sseMaxOpensPerHour;
        Limiter = new InstallationRateLimiter(installationRequestsPerMinute, time);
        Budgets = new KeyBudgets(keyBudgetFraction, sseMaxOpensPerHour, time);
    }

    /// <summary>The default instance (480/min, 0.9 fraction, 50/h SSE).</summary>
    public static ApiRateState CreateDefault(TimeProvider time) => new(time, 480, 0.9, 50);

    /// <summary>The shared vendor-send pacer.</summary>
    public InstallationRateLimiter Limiter { get; }

    internal KeyBudgets Budgets { get; }

    internal int InstallationRequestsPerMinute { get; }

    internal double KeyBudgetFraction { get; }

    internal int SseMaxOpensPerHour { get; }

    /// <summary>
    /// True only when all three options equal the values this pair was built from. Equals is used
    /// for the fraction, so two NaN values count as equal where == would not.
    /// </summary>
    internal bool Matches(RpApiOptions options) =>
        options.InstallationRequestsPerMinute == InstallationRequestsPerMinute
        && options.KeyBudgetFraction.Equals(KeyBudgetFraction)
        && options.SseMaxOpensPerHour == SseMaxOpensPerHour;
}
