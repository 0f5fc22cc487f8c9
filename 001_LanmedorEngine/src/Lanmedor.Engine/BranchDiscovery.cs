using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Ipc;

namespace Lanmedor.Engine;

/// <summary>
/// The live branch discovery for one DIČ: which modules the ERP keeps an <c>OUTBOUND\&lt;module&gt;\&lt;DIČ&gt;</c>
/// folder for under the configured root, how many documents wait there, and whether the module takes inbound
/// documents (only PU and JU are written into INBOUND).
/// </summary>
internal static class BranchDiscovery
{
    public static DiscoverBranchesResult Discover(IRpFileSystem fileSystem, string? root, string dic)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(dic);
        if (root is null)
            return new DiscoverBranchesResult(RootConfigured: false, RootAccessible: false, []);

        try
        {
            if (!fileSystem.DirectoryExists(root))
                return new DiscoverBranchesResult(RootConfigured: true, RootAccessible: false, []);

            var found = new List<DiscoveredBranch>();
            foreach (ModuleId module in Enum.GetValues<ModuleId>())
            {
                string folder = Path.Join(root, "OUTBOUND", module.ToString(), dic);
                if (fileSystem.DirectoryExists(folder))
                {
                    int pending = fileSystem.ListFiles(folder)
                        .Count(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                    found.Add(new DiscoveredBranch(module, pending, module is ModuleId.PU or ModuleId.JU));
                }
            }

            return new DiscoverBranchesResult(RootConfigured: true, RootAccessible: true, found);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new DiscoverBranchesResult(RootConfigured: true, RootAccessible: false, []);
        }
    }
}
