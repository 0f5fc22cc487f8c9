using System.IO;
using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>One finding of the folder tree check.</summary>
public sealed record TreeFinding(string Code, string? Folder);

/// <summary>The result of a folder tree check.</summary>
public sealed record TreeCheckResult(IReadOnlyList<TreeFinding> Findings) {
    public bool Passed => Findings.Count == 0;
}

/// <summary>
/// Ensures that the layout's fixed folder tree exists and classifies every
/// failure as a <see cref="TreeFinding"/>. It only creates directories and
/// never writes a file.
/// </summary>
public sealed class TreeGuard {
    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;

    public TreeGuard(FileContractLayout layout, IRpFileSystem fs) {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        _layout = layout;
        _fs = fs;
    }

    public TreeCheckResult EnsureTree() {
        var findings = new List<TreeFinding>();

        try {
            if (!_fs.DirectoryExists(_layout.Root)) {
                // Root absence is classified first and no other folder is inspected.
                return new TreeCheckResult([new TreeFinding("root_unreachable", null)]);
            }

            if (_fs.IsReparsePoint(_layout.Root)) {
                return new TreeCheckResult([new TreeFinding("reparse_point_refused", null)]);
            }
        } catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out _)) {
            return new TreeCheckResult([new TreeFinding("root_unreachable", null)]);
        }

        foreach (var folder in Enum.GetValues<MasterFolder>()) {
            Ensure(_layout.MasterDirectory(folder), FileContractLayout.FolderName(folder), findings);
        }

        // The work folder nests inside Outbound.
        var outbound = FileContractLayout.FolderName(MasterFolder.Outbound);
        if (findings.Count == 0) {
            Ensure(_layout.WorkDirectory, Path.Join(outbound, ".rp-work"), findings);
        }

        Ensure(_layout.DataRoot, null, findings);
        if (findings.Count == 0) {
            Ensure(_layout.QuarantineDirectory, "quarantine", findings);
        }

        return new TreeCheckResult(findings);
    }

    private void Ensure(string path, string? label, List<TreeFinding> findings) {
        try {
            if (_fs.DirectoryExists(path)) {
                if (_fs.IsReparsePoint(path)) {
                    findings.Add(new TreeFinding("reparse_point_refused", label));
                }
                return;
            }

            _fs.CreateDirectory(path);
        } catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out _)) {
            findings.Add(new TreeFinding("root_not_writable", label));
        }
    }
}
