using System.Linq;
using Lanmedor.Core;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>A plan to put one finished pair away — kept separate from the act of doing it.</summary>
/// <remarks>
/// <para>
/// The <see cref="Folder"/> is <see cref="MasterFolder.Sent"/> or <see cref="MasterFolder.Error"/>, as the
/// caller decided, and <see cref="TargetDirectory"/> is that folder's subfolder for <see cref="Branch"/>.
/// </para>
/// <para>
/// Each half the claim holds gets a target name built from its own base plus one shared suffix, and
/// <see cref="StatusBaseName"/> is the pair base with that same suffix. A half the claim does not hold has
/// no target name.
/// </para>
/// </remarks>
public sealed record ArchivePlan(
    MasterFolder Folder, ErpBranch Branch, string TargetDirectory, string? XmlTargetName, string? ManifestTargetName, string StatusBaseName);

/// <summary>
/// The pair could not be archived, and <b>nothing was moved</b>: the plan does not aim at
/// <see cref="MasterFolder.Sent"/> or <see cref="MasterFolder.Error"/>, does not belong to the claimed item,
/// or one of its names is not a bare file name.
/// </summary>
public sealed class ArchivePlanRefusedException : IOException
{
    /// <summary>Initialises an exception with a default message.</summary>
    public ArchivePlanRefusedException()
        : base("An archive plan was refused; nothing was moved.")
    {
    }

    /// <summary>Initialises an exception with a specified message.</summary>
    /// <param name="message">The message that describes the error.</param>
    public ArchivePlanRefusedException(string message)
        : base(message)
    {
    }

    /// <summary>Initialises a new instance with a specified message and a reference to the inner exception.</summary>
    /// <param name="message">The message that describes the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public ArchivePlanRefusedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Puts a decided outbound pair away: both the manifest and — when the claim holds one — its <c>.xml</c>
/// into the masters folder the caller chose, Sent on success or Error on failure, under the subfolder for
/// the item's branch.
/// </summary>
/// <remarks>
/// <para>
/// The folder is the caller's decision, not this class's: it passes <see cref="MasterFolder.Sent"/> when the
/// manifest says the e-Invoice was accepted and <see cref="MasterFolder.Error"/> when it says it was not.
/// Any other folder is refused.
/// </para>
/// <para>
/// <b>Nothing is ever overwritten.</b> Whole pair or none: the first candidate suffix for which neither
/// target name — nor its <c>.tmp</c> staging sibling — already exists in the target directory is used for
/// both halves.
/// </para>
/// </remarks>
public sealed class OutboundArchiver
{
    /// <summary>The crash-point label for a test harness to stop the archive part-way through.</summary>
    /// <remarks>
    /// <b>Fires after the XML is archived and <i>before</i> its manifest.</b> A re-run then finds the XML
    /// already at its target and only moves the manifest.
    /// </remarks>
    public const string CrashAfterXmlArchived = "archive.after-xml";

    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;
    private readonly ICrashPoints _crash;

    /// <summary>Initialises an archiver over one validated layout.</summary>
    public OutboundArchiver(FileContractLayout layout, IRpFileSystem fs, ICrashPoints crashPoints)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(crashPoints);

        _layout = layout;
        // Every access goes through a guard against reparse points under the root and the data tree.
        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
        _crash = crashPoints;
    }

    /// <summary>Works out where a claimed item belongs, without changing the filesystem.</summary>
    /// <param name="item">The eligible claimed item to put away.</param>
    /// <param name="folder">
    /// <see cref="MasterFolder.Sent"/> when the manifest records a successful e-Invoice, otherwise
    /// <see cref="MasterFolder.Error"/>. Any other folder is rejected.
    /// </param>
    /// <param name="idempotencyKey">
    /// The stable key every candidate suffix is built from. <b>Null takes the last sixteen characters of the
    /// item's own claim id.</b>
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="folder"/> is neither Sent nor Error.</exception>
    /// <exception cref="ArgumentException">The claim holds neither a manifest nor an XML.</exception>
    /// <exception cref="IOException">No candidate name is free in the target directory.</exception>
    public ArchivePlan Plan(ClaimedItem item, MasterFolder folder, string? idempotencyKey)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (folder is not (MasterFolder.Sent or MasterFolder.Error))
            throw new ArgumentOutOfRangeException(nameof(folder), folder, "A claimed pair goes to SENT or ERROR only.");

        var target = _layout.BranchDirectory(folder, item.Branch);

        var key = idempotencyKey ?? item.ClaimId[^16..];

        var manifestBase = item.ManifestFileName is null ? null : PairNaming.ManifestBase(item.ManifestFileName);
        var xmlBase = item.XmlFileName is null ? null : PairNaming.XmlBase(item.XmlFileName);

        // The XML's own ".xml", taken from its name rather than assumed, so the archived XML keeps the
        // letter case it was written with.
        var xmlExtension = item.XmlFileName is null ? null : item.XmlFileName[^".xml".Length..];

        var pairBase = xmlBase
                       ?? manifestBase
                       ?? throw new ArgumentException("A claim holds a manifest or an XML.", nameof(item));

        // Whole pair or none: the first candidate in which no target name of either half is already held
        // in the target directory gives BOTH halves.
        foreach (var suffix in AtomicFile.CandidateSuffixes(key))
        {
            var siblingBase = manifestBase is null ? null : manifestBase + suffix + ".manifest.json";
            var siblingXml = xmlBase is null ? null : xmlBase + suffix + xmlExtension;

            if (siblingBase is null || !Taken(target, siblingBase))
                if (siblingXml is null || !Taken(target, siblingXml))
                    return new ArchivePlan(folder, item.Branch, target, siblingXml, siblingBase, pairBase + suffix);
        }

        throw new IOException("No free archive name in the target branch.");
    }

    /// <summary>Puts a claimed pair away per a plan.</summary>
    /// <remarks>
    /// The plan is validated before anything is moved, and the target branch folder is created when
    /// missing. The XML is moved first and the <b>manifest last</b>, so until the manifest leaves
    /// <c>work/&lt;claim&gt;</c> the claim is not finished. A half already sitting at its target with nothing
    /// left at its source — moved by an earlier attempt that died — is not moved again, so a re-run with
    /// the same plan completes the archive.
    /// </remarks>
    /// <param name="item">The claimed item the plan was worked out for.</param>
    /// <param name="plan">The plan <see cref="Plan"/> produced.</param>
    /// <exception cref="ArchivePlanRefusedException">The plan is not fit to execute; nothing was moved.</exception>
    public void Execute(ClaimedItem item, ArchivePlan plan)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(plan);

        // Refuse a mismatched pair before anything is moved, rather than half-archiving somewhere the
        // caller did not ask for.
        Validate(item, plan);

        BranchFolders.Ensure(_fs, _layout, plan.Folder, plan.Branch);

        // XML first and manifest last.
        if (item.XmlFileName is not null && plan.XmlTargetName is not null)
        {
            MoveOnce(
                FileNaming.JoinUnderRoot(item.ClaimDirectory, item.XmlFileName),
                FileNaming.JoinUnderRoot(plan.TargetDirectory, plan.XmlTargetName));

            _crash.Hit(CrashAfterXmlArchived);
        }

        if (item.ManifestFileName is not null && plan.ManifestTargetName is not null)
            MoveOnce(
                FileNaming.JoinUnderRoot(item.ClaimDirectory, item.ManifestFileName),
                FileNaming.JoinUnderRoot(plan.TargetDirectory, plan.ManifestTargetName));

        // Left for review only when something else is still inside; an empty claim directory is just debris.
        AtomicFile.TryDeleteEmptyDirectory(_fs, item.ClaimDirectory);
    }

    /// <summary>
    /// Confirms a <see cref="ArchivePlan"/> is fit to execute, touching nothing.
    /// </summary>
    /// <param name="item">The claimed item the plan was worked out for.</param>
    /// <param name="plan">The plan to check.</param>
    /// <exception cref="ArchivePlanRefusedException">
    /// The plan does not aim at Sent or Error, its branch or directories do not match the item, or one of
    /// the names it would read or write is not a bare file name of the right kind.
    /// </exception>
    public void Validate(ClaimedItem item, ArchivePlan plan)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(plan);

        var movesAnything = plan.Folder is MasterFolder.Sent or MasterFolder.Error;

        // The claim id must parse to the item's own branch, the claim directory must be the work folder
        // named for that id, and the target must be the plan's folder for the plan's branch.
        var folderIsOurs = movesAnything
                           && plan.Branch == item.Branch
                           && ClaimId.TryParse(item.ClaimId, out var claimBranch)
                           && claimBranch == item.Branch
                           && SamePath(item.ClaimDirectory,
                               FileNaming.JoinUnderRoot(_layout.WorkDirectory, item.ClaimId))
                           && SamePath(plan.TargetDirectory, _layout.BranchDirectory(plan.Folder, plan.Branch));

        // Every name read or written has to be a bare file name of its kind, with no separator, control
        // character, trailing space or dot, or reserved device name.
        var namesAreBare = folderIsOurs
                           && (item.XmlFileName is null || IsBareName(item.XmlFileName, PairNaming.IsXml))
                           && (item.ManifestFileName is null ||
                               IsBareName(item.ManifestFileName, PairNaming.IsManifest))
                           && (plan.XmlTargetName is null ||
                               IsBareName(plan.XmlTargetName, PairNaming.IsXml))
                           && (plan.ManifestTargetName is null ||
                               IsBareName(plan.ManifestTargetName, PairNaming.IsManifest)) &&
                           IsBareName(plan.StatusBaseName, static _ => true);

        if (!movesAnything || plan.Branch != item.Branch || !folderIsOurs || !namesAreBare)
            throw new ArchivePlanRefusedException();
    }

    private static bool IsBareName(string name, Func<string, bool> kind)
    {
        ArgumentNullException.ThrowIfNull(kind);
        return !string.IsNullOrWhiteSpace(name) && name is not ("." or "..") &&
               name.IndexOfAny(['/', '\\', ':']) < 0 && !name.Any(char.IsControl) && name[^1] is not (' ' or '.') &&
               !FileNaming.IsReservedDeviceName(name) &&
               Path.GetFileName(name) == name && kind(name);
    }

    /// <summary>
    /// Plans and puts away a claimed pair in one call.
    /// </summary>
    /// <param name="item">The eligible claimed item to put away.</param>
    /// <param name="folder">
    /// <see cref="MasterFolder.Sent"/> when the manifest records a successful e-Invoice, otherwise
    /// <see cref="MasterFolder.Error"/>.
    /// </param>
    /// <param name="idempotencyKey">
    /// The stable suffix base for this comparison; see <see cref="Plan"/>.
    /// </param>
    /// <exception cref="ArchivePlanRefusedException">
    /// The pair could not be archived — see <see cref="Validate"/> for every condition.
    /// </exception>
    public ArchivePlan Archive(ClaimedItem item, MasterFolder folder, string? idempotencyKey)
    {
        var plan = Plan(item, folder, idempotencyKey);
        Execute(item, plan);
        return plan;
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.Ordinal);

    private void MoveOnce(string source, string target)
    {
        // The half is already where this plan was going to put it, with nothing left at its claim-side
        // name — the previous attempt archived it and then died. There is nothing to move again, and
        // another move would fail on a source that is gone.
        if (!_fs.FileExists(source) && _fs.FileExists(target))
            return;

        _fs.Move(source, target, overwrite: false);
    }

    private bool Taken(string directory, string name) =>
        _fs.FileExists(Path.Join(directory, name)) || _fs.FileExists(Path.Join(directory, name + ".tmp"));
}
