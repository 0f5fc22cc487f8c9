using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>Creates a branch's folder under a master on first use.</summary>
public static class BranchFolders
{
    /// <summary>Creates <see cref="FileContractLayout.BranchDirectory"/> of the branch when missing
    /// and returns it.</summary>
    public static string Ensure(IRpFileSystem fs, FileContractLayout layout, MasterFolder folder, ErpBranch branch)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(layout);
        var directory = layout.BranchDirectory(folder, branch);
        if (!fs.DirectoryExists(directory))
            fs.CreateDirectory(directory);
        return directory;
    }
}
