using Lanmedor.Core.Domain;

namespace Lanmedor.Queue.Model;

/// <summary>One axis of one outbound item (<c>axis_state</c>): its state and the sequence of its last change.</summary>
public sealed record AxisStateRow(AxisState State, bool ConfirmedByRecipient, int Sequence);
