using System;

namespace Lanmedor.Update;

// Knob: update-distribution 03 — update state counters.

/// <summary>Persisted postpone bookkeeping and last-seen check time.</summary>
public sealed record UpdateState(
    string? StagedVersion,
    string? StagedFilePath,
    string? StagedSha256,
    int PostponeCount,
    DateTimeOffset? LastPostponedAtUtc,
    DateTimeOffset? LastCheckedAtUtc)
{
    public static readonly UpdateState Empty = new(null, null, null, 0, null, null);
}
