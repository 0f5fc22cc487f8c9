using Lanmedor.Core.Lanes;
using Lanmedor.Engine.Inbound;
using Lanmedor.Engine.Monitoring.Lanes;
using Lanmedor.Engine.Outbound;

namespace Lanmedor.Engine;

/// <summary>
/// Binds BOTH lane transition contracts onto the ONE lane store:
/// <see cref="ILaneStateBacking"/> and <see cref="IInboundLaneBacking"/> become the
/// SAME <see cref="CompanyLaneStore"/>, so an outbound update and an inbound update
/// can never overwrite each other.
/// </summary>
internal sealed class SharedLaneBacking(CompanyLaneStore store) : ILaneStateBacking, IInboundLaneBacking
{
    public bool RequiresPauseRestoreAtStart => false;

    public CompanyLaneState Current(string companyId)
        => store.Get(companyId);

    public (CompanyLaneState Before, CompanyLaneState After) Exchange(
        string companyId, Func<CompanyLaneState, CompanyLaneState> transition)
        => store.Exchange(companyId, transition);

    public IReadOnlyList<CompanyLaneState> Snapshot()
        => store.Snapshot();
}
