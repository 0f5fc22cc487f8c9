using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Naming;
using Lanmedor.FileContract;
using Lanmedor.Ipc;
using WireNames = Lanmedor.Core.Domain.WireNames;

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
        if (root is null)
            return new DiscoverBranchesResult(RootConfigured: false, RootAccessible: false, []);

        try
        {
            // The DIČ comes from the pipe: anything but ten digits could name a folder outside the tree.
            if (!FileContractOptions.IsDic(dic) || !fileSystem.DirectoryExists(root))
                return new DiscoverBranchesResult(RootConfigured: true, RootAccessible: false, []);

            var found = new List<DiscoveredBranch>();
            foreach (ModuleId module in Enum.GetValues<ModuleId>())
            {
                string folder = FileNaming.JoinUnderRoot(root, FileContractLayout.FolderName(MasterFolder.Outbound),
                    WireNames.ToWire(WireMap.Module(module)), dic);
                if (fileSystem.DirectoryExists(folder))
                {
                    int pending = fileSystem.ListFiles(folder)
                        .Count(f => f.EndsWith(PairNaming.XmlExtension, StringComparison.OrdinalIgnoreCase));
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
