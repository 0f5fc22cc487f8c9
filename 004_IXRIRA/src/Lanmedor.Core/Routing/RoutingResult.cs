using Lanmedor.Core.Domain;

namespace Lanmedor.Core.Routing;

/// <summary>How a receiver participant identifier resolved against the routing table
/// (<see cref="RoutingResolver.Resolve"/>).</summary>
public enum RoutingOutcome
{
    /// <summary>
    /// Listed first, Resolved is the zero value and so the enum's default.
    /// </summary>
    Resolved,
    NullParticipant,
    NoTarget,
    MultipleTargets,
    InactiveTarget,
    ForeignCompany,
}
