using Lanmedor.Engine;

namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// Writes the data root's permissions into the operating system.
/// </summary>
public interface IAclApplier
{
    /// <param name="layout">
    /// The data root whose permissions are applied.
    /// </param>
    void Apply(DataRootLayout layout);
}
