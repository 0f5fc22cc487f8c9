using Microsoft.Data.Sqlite;
using Lanmedor.Core.Lanes;

namespace Lanmedor.Engine.Inbound
{
    /// <summary>Per-company inbound-lane state.</summary>
    public interface IInboundLaneBacking
    {
        /// <summary>A consistent read of one company's state.</summary>
        CompanyLaneState Current(string companyId);

        /// <summary>Reads the state, runs <paramref name="transition"/> on it, and stores the
        /// result. The transition must be a pure function of the read state, since it may be
        /// re-run when another writer changed the state in between (compare-and-swap).</summary>
        (CompanyLaneState Before, CompanyLaneState After) Exchange(
            string companyId, System.Func<CompanyLaneState, CompanyLaneState> transition);
    }
}
