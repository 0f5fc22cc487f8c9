using Lanmedor.Contracts;

namespace Lanmedor.Engine.Monitoring.Health;

/// <summary>
/// The state-driven parts of <c>health.json</c> — the ones the aggregator cannot measure for itself.
///
/// These come from the engine's own bookkeeping: what state it is in, when it last managed a
/// connection or a transfer, and which error code it last recorded. Keeping them in one record lets
/// the aggregator stay a pure assembly step and makes the report easy to test without the engine's
/// background work running.
/// </summary>
public sealed record HealthInputs(
    ServiceState ServiceState,
    string RpVersion,
    DateTimeOffset? LastSuccessfulConnectionAtUtc,
    DateTimeOffset? LastSuccessfulTransferAtUtc,
    string? LastErrorCode,
    HealthSelfCheckV1? SelfCheck);
