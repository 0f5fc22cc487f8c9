namespace Lanmedor.Queue.Model;

/// <summary>
/// A per-reason advisory alert as the adapter shows it. One row per
/// (<see cref="CompanyId"/>, <see cref="ReasonCode"/>) — a fresh observation bumps the
/// existing reason's <see cref="Sequence"/> in place rather than stacking a second row.
/// </summary>
public sealed record WarningStateRow(
    string CompanyId,
    string ReasonCode,
    int Sequence,
    DateTimeOffset? LastObservedAtUtc,
    DateTimeOffset? LastWarnedAtUtc);
