namespace Lanmedor.Engine.Outbound;

/// <summary>
/// Tunables for the outbound service, bound from the <c>OutboundEngine</c> configuration section.
/// Every value has a default, so the section is optional and deployments override only what
/// they change.
/// </summary>
public sealed record OutboundEngineOptions
{
    /// <summary>
    /// The per-queue-row retry budget, expressed as an attempt ceiling. Default 340; allowed
    /// range 10–2000.
    /// </summary>
    public int RetryCap
    {
        get; init;
    } = 340;

    /// <summary>
    /// The changes-stream cycle period — "no more often than once a minute". Default 60 s.
    /// </summary>
    public TimeSpan ChangesInterval
    {
        get; init;
    } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The spacing of the changes poller's "stream not served" re-probe while the service has no
    /// outbound session of its own. Default one hour.
    /// </summary>
    public TimeSpan ChangesNotServedRecheck
    {
        get; init;
    } = TimeSpan.FromHours(1);

    /// <summary>
    /// The "no sooner than 15 min after the last envelope" floor. Default 15 minutes.
    /// </summary>
    public TimeSpan EnvelopeMinInterval
    {
        get; init;
    } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long a sent document keeps open-document tracking. Default 30 days.
    /// </summary>
    public TimeSpan TrackingHorizon
    {
        get; init;
    } = TimeSpan.FromDays(30);

    /// <summary>
    /// The transport-level in-flight bound: the submission round handles at most this many rows
    /// at once. Floor of 1 (strictly sequential).
    /// </summary>
    public int MaxInFlight
    {
        get; init;
    } = 10;

    /// <summary>
    /// The maximum number of changes-listing pages drained per round before yielding. A round
    /// that stops at the bound resumes from the persisted cursor next time. Default 60; floor 1.
    /// </summary>
    public int MaxChangesPagesPerRound
    {
        get; init;
    } = 60;

    /// <summary>
    /// The outbox drains' per-pass batch: at most this many held directives are claimed per
    /// drain pass; a leftover directive is drained on the next pass. Default 500; floor 1.
    /// </summary>
    public int OutboxDrainBatch
    {
        get; init;
    } = 500;

    /// <summary>
    /// The idempotency-echo recheck delay: after a changes response's echo disagrees with a
    /// locally open document's idempotency key, the document is re-checked after this delay.
    /// Default 30 minutes.
    /// </summary>
    public TimeSpan EchoMismatchRecheck
    {
        get; init;
    } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The initial delay of the "configuration missing or paused" probe's backoff, doubling up to
    /// <see cref="ConfigurationProbeMaxDelay"/>. Must be positive and no greater than the cap.
    /// </summary>
    public TimeSpan ConfigurationProbeInitialDelay
    {
        get; init;
    } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The upper bound of the configuration probe's exponential backoff (<see
    /// cref="ConfigurationProbeInitialDelay"/>'s cap).
    /// </summary>
    public TimeSpan ConfigurationProbeMaxDelay
    {
        get; init;
    } = TimeSpan.FromHours(1);

    /// <summary>Validates the options; the host calls this at startup so a bad section throws once.</summary>
    /// <exception cref="ArgumentOutOfRangeException">A value is out of its defensible range.</exception>
    public void Validate()
    {
        // Both bounds are inclusive: 10 and 2000 are accepted, 9 and 2001 throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(RetryCap, 10);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(RetryCap, 2000);
        // Every period must be strictly positive; zero or negative throws.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ChangesInterval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ChangesNotServedRecheck, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(EnvelopeMinInterval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(TrackingHorizon, TimeSpan.Zero);
        // Count floors are 1. A MaxInFlight of 1 handles submission rows one at a time.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxInFlight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxChangesPagesPerRound, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(OutboxDrainBatch, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(EchoMismatchRecheck, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ConfigurationProbeInitialDelay, TimeSpan.Zero);
        // The cap may equal the initial delay, which gives a flat, non-growing probe. With the
        // defaults of 60 s doubling to a 1 h cap, the delays run 60, 120, 240, 480, 960, 1920 s,
        // then 3600 s, because 3840 s exceeds the cap.
        ArgumentOutOfRangeException.ThrowIfLessThan(ConfigurationProbeMaxDelay, ConfigurationProbeInitialDelay);
    }
}
