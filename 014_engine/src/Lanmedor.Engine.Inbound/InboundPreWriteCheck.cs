using System.Threading;
using System.Threading.Tasks;

namespace Lanmedor.Engine.Inbound
{
    /// <summary>
    /// The disk check consulted by the inbound engine before a write.
    /// </summary>
    public interface IInboundPreWriteCheck
    {
        /// <summary>Evaluates the volume before a write of <paramref name="companyId"/>'s
        /// body, raising an alert when the level worsens.</summary>
        Task BeforeWriteAsync(string? companyId, CancellationToken cancellationToken);
    }
}
