using Lanmedor.Core;
using Lanmedor.Core.Domain;

namespace Lanmedor.FileContract;

public sealed record BranchProvisionResult(
    int Year,
    int Created,
    IReadOnlyList<FileDiagnostic> Refused,
    IReadOnlyList<FileDiagnostic> Faults)
{
    /// <summary>
    ///     Whether every claimed branch was settled. A refused branch counts as settled: a
    ///     reparse point is a deliberate refusal, not a fault.
    /// </summary>
    public bool Complete => Faults.Count == 0;
}

/// <summary>
///     Provisions the folders an ERP year needs from the configured branch layout alone.
/// </summary>
public sealed class BranchProvisioner
{
    private static readonly MasterFolder[] AllFolders = Enum.GetValues<MasterFolder>();

    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;

    public BranchProvisioner(FileContractLayout layout, IRpFileSystem fs)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        _layout = layout;
        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
    }

    // PU and JU contain inbound/. SKLD and SERV do not.
    public static IEnumerable<MasterFolder> FoldersFor(ModuleId module) =>
        module is ModuleId.Pu or ModuleId.Ju ? AllFolders : AllFolders.Where(f => f != MasterFolder.Inbound);

    public BranchProvisionResult Ensure(int year)
    {
        // This counts folders, not branches.
        var created = 0;
        var refused = new List<FileDiagnostic>();
        var faults = new List<FileDiagnostic>();
        // Each folder is tried on its own, so a fault in one folder or branch does not stop the
        // rest.
        foreach (var branch in _layout.Companies.SelectMany(c => c.Branches))
        {
            var claimed = new ErpBranch(year, branch.Module, branch.Dic);
            foreach (var folder in FoldersFor(branch.Module))
            {
                try
                {
                    // The reparse check runs before the existence check, so a branch folder that
                    // is a reparse point is refused rather than skipped as already present.
                    if (OnReparsePath(folder, claimed))
                    {
                        // One diagnostic is added per refused folder, so one branch can appear
                        // here more than once.
                        refused.Add(new FileDiagnostic("reparse_point_refused", claimed));
                        continue;
                    }

                    // An existing folder is left alone and not counted, so running Ensure again
                    // for the same year reports zero created.
                    if (_fs.DirectoryExists(_layout.BranchDirectory(folder, claimed)))
                    {
                        continue;
                    }

                    BranchFolders.Ensure(_fs, _layout, folder, claimed);
                    created++;
                }
                catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out var fault))
                {
                    // A reparse refusal on the way down also lands in refused: the doctor's count
                    // of refused branches must not depend on which folder the walk reached first.
                    var diagnostic = new FileDiagnostic(fault.Code(), claimed);
                    (fault == FileFaultKind.ReparsePointRefused ? refused : faults).Add(diagnostic);
                }
            }
        }

        return new BranchProvisionResult(year, created, refused, faults);
    }

    /// <summary>
    ///     Checks the whole chain before building any of it. Only the branch folder is guarded;
    ///     a reparse point above it, up to the data root, is reported rather than bypassed.
    /// </summary>
    private bool OnReparsePath(MasterFolder folder, ErpBranch branch)
    {
        var branchDirectory = _layout.BranchDirectory(folder, branch);
        var moduleDirectory = Path.GetDirectoryName(branchDirectory)
            ?? throw new InvalidOperationException("A branch folder has a parent.");
        var yearDirectory = Path.GetDirectoryName(moduleDirectory)
            ?? throw new InvalidOperationException("A module folder has a parent.");

        // For outbound the walk starts at the module folder; for every other folder it starts one
        // level higher, at the year folder.
        foreach (var candidate in folder == MasterFolder.Outbound
                     ? new[] { moduleDirectory, branchDirectory }
                     : new[] { yearDirectory, moduleDirectory, branchDirectory })
        {
            if (!_fs.DirectoryExists(candidate))
            {
                // The first missing folder ends the walk, because nothing below a missing folder
                // exists to be a reparse point.
                return false;
            }

            if (_fs.IsReparsePoint(candidate))
            {
                return true;
            }
        }

        return false;
    }
}
