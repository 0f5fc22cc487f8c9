using Lanmedor.Core;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>
/// Sees whether the ERP has taken a file RP wrote for it: the ERP acknowledges a file by moving it,
/// under the same name, into its branch's <c>ACK/&lt;MODULE&gt;/&lt;DIC&gt;</c>.
/// </summary>
public sealed class AckObserver
{
    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;

    public AckObserver(FileContractLayout layout, IRpFileSystem fs)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        _layout = layout;
        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
    }

    /// <summary>
    /// <see cref="AckState.Acknowledged"/> when the file is in ACK, <see cref="AckState.Pending"/>
    /// while it is still where it was written (INBOUND for an inbound invoice, STATUS for a status
    /// file) or cannot be looked at now, and <see cref="AckState.Missing"/> when it is in neither.
    /// </summary>
    public AckState Observe(ErpBranch branch, string fileName, AckKind kind)
    {
        ArgumentNullException.ThrowIfNull(branch);
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        var written = kind switch
        {
            AckKind.InboundInvoice => MasterFolder.Inbound,
            AckKind.StatusFile => MasterFolder.Status,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

        try
        {
            if (_fs.FileExists(FileNaming.JoinUnderRoot(_layout.BranchDirectory(MasterFolder.Ack, branch), fileName)))
                return AckState.Acknowledged;
            return _fs.FileExists(FileNaming.JoinUnderRoot(_layout.BranchDirectory(written, branch), fileName))
                ? AckState.Pending
                : AckState.Missing;
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out _))
        {
            return AckState.Pending;
        }
    }
}
