/*
 * Counts operator postpones against a limit and reports whether the latest one is still in effect.
 * Postpone returns a new state record, leaving the given one unchanged, and IsCurrentlyPostponed
 * reads the timestamp it sets.
 */
using System;

namespace Lanmedor.Update.Window;

// Knob: update-distribution 03 — bounded operator postpones.

/// <summary>Postpone state transitions.</summary>
public static class UpdatePostponePolicy
{
    public static (PostponeOutcome Outcome, UpdateState State) Postpone(
        UpdateState state, int maxPostpones, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        // With maxPostpones 3, counts 0 to 2 give Postponed; at 3 or more, the state comes back
        // unchanged.
        if (state.PostponeCount >= maxPostpones)
            return (PostponeOutcome.LimitReached, state);
        return (PostponeOutcome.Postponed, state with
        {
            PostponeCount = state.PostponeCount + 1,
            LastPostponedAtUtc = nowUtc,
        });
    }

    public static bool IsCurrentlyPostponed(UpdateState state, TimeSpan postponeDuration, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.LastPostponedAtUtc is not { } at) return false;
        return nowUtc < at + postponeDuration;
    }
}
