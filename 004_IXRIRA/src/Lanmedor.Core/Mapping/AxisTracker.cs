using Lanmedor.Core.Domain;

namespace Lanmedor.Core.Mapping;

/// <summary>Moves one axis of one document on by an observation: each real change takes the
/// next sequence, and a repeat of what is already known changes nothing.</summary>
public static class AxisTracker
{
    /// <summary>The axis after <paramref name="observation"/>, or null when it changes nothing. A
    /// recipient's confirmation, once seen, stays.</summary>
    public static AxisProgress? Advance(AxisProgress? current, AxisObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var confirmed = observation.ConfirmedByRecipient || (current is { ConfirmedByRecipient: true }
            && current.State == observation.State);
        if (current is not null && current.State == observation.State
            && current.ConfirmedByRecipient == confirmed)
        {
            return null;
        }

        return new AxisProgress(observation.State, confirmed, (current?.Sequence ?? 0) + 1);
    }
}
