/*
 * Holds the monitoring settings as an immutable record whose properties have defaults and can be
 * overridden at initialization. Validate checks the whole set and throws InvalidOperationException
 * with a short code for the first rule broken; nothing checks the values before it is called.
 */
namespace Lanmedor.Engine.Monitoring;

/// <summary>Runtime-значения monitoring-конфигурации.</summary>
public sealed record MonitoringOptions
{
    public TimeSpan DiskCheckInterval { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan DiskCriticalRepeatEvery { get; init; } = TimeSpan.FromHours(1);

    public TimeSpan ClockCheckInterval { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan ClockSkewThreshold { get; init; } = TimeSpan.FromSeconds(120);
    public TimeSpan AccountPollInterval { get; init; } = TimeSpan.FromHours(1);

    public TimeSpan WatchdogTickInterval { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan WatchdogStaleAfter { get; init; } = TimeSpan.FromMinutes(5);
    public int WatchdogMaxFailedRestarts { get; init; } = 3;

    public TimeSpan OutageAfter { get; init; } = TimeSpan.FromMinutes(60);

    public TimeSpan HealthWriteInterval { get; init; } = TimeSpan.FromSeconds(60);

    public int SseMaxCompanies { get; init; } = 10;

    public void Validate()
    {
        // Every interval must be strictly positive, so a zero or negative value in any of them
        // fails with the same shared code.
        if (DiskCheckInterval <= TimeSpan.Zero || ClockCheckInterval <= TimeSpan.Zero
            || AccountPollInterval <= TimeSpan.Zero || WatchdogTickInterval <= TimeSpan.Zero
            || WatchdogStaleAfter <= TimeSpan.Zero || OutageAfter <= TimeSpan.Zero
            || HealthWriteInterval <= TimeSpan.Zero || DiskCriticalRepeatEvery <= TimeSpan.Zero
            || ClockSkewThreshold <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("monitoring_interval_invalid");
        }

        // Zero or negative is rejected, so at least one restart attempt is allowed.
        if (WatchdogMaxFailedRestarts < 1)
        {
            throw new InvalidOperationException("monitoring_watchdog_restarts_invalid");
        }

        // The inclusive range is 0 to 50: zero passes, while -1 or 51 fail.
        if (SseMaxCompanies is < 0 or > 50)
        {
            throw new InvalidOperationException("monitoring_sse_cap_invalid");
        }
    }
}
