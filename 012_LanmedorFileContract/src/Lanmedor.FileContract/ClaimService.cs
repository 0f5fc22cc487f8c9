using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>
///     Claims an outbound pair by moving the manifest into the branch's <c>work/</c>, before the
///     XML, and completes it once the XML lands. The manifest is the proof the producer finished.
/// </summary>
public sealed class ClaimService
{
    /// <summary>
    ///     Fires once the manifest is in <c>work/</c> and before the XML is moved. A run killed
    ///     here must recover with the pair rather than lose the XML.
    /// </summary>
    public const string CrashAfterManifestClaimed = "claim.after-manifest";

    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;
    private readonly ICrashPoints _crash;

    public ClaimService(FileContractLayout layout, IRpFileSystem fs, ICrashPoints crashPoints)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(crashPoints);
        _layout = layout;
        // Every file operation below goes through this wrapper built over both roots, never
        // through the raw file system passed in.
        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
        _crash = crashPoints;
    }

    public Task<ClaimResult> ClaimAsync(
        OutboundCandidate candidate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Cancellation is checked once here; after that the claim runs synchronously to
        // completion.
        cancellationToken.ThrowIfCancellationRequested();

        // Every attempt gets a new claim id, so its work folder never already holds a pair from
        // this attempt.
        var claimId = ClaimId.New(candidate.Branch);
        var claimDirectory = FileNaming.JoinUnderRoot(_layout.WorkDirectory, claimId);
        if (candidate.ManifestPath is null)
        {
            return Task.FromResult(ClaimWithoutManifest(candidate, claimId, claimDirectory));
        }

        var manifestName = Path.GetFileName(candidate.ManifestPath);
        try
        {
            _fs.CreateDirectory(claimDirectory);
            // The manifest moves first. A run killed after this leaves the manifest in work/, and
            // RecoverAsync re-derives and moves the XML from it.
            _fs.Move(candidate.ManifestPath, Path.Join(claimDirectory, manifestName), overwrite: false);
        }
        catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out var fault))
        {
            // Only an empty folder is removed: it is this exchange's folder name, so a clash can
            // never empty a folder that already owns a pair.
            AtomicFile.TryDeleteEmptyDirectory(_fs, claimDirectory);
            return Task.FromResult(new ClaimResult(ClaimOutcome.NotClaimed, null, fault));
        }

        _crash.Hit(CrashAfterManifestClaimed);

        var item = new ClaimedItem(claimId, candidate.Branch, claimDirectory, manifestName, null);
        // A manifest-only claim succeeds with no XML name. CompleteAsync or RecoverAsync moves the
        // XML once it lands.
        if (candidate.XmlPath is null)
        {
            return Task.FromResult(new ClaimResult(ClaimOutcome.Claimed, item, null));
        }

        // This uses the candidate's XML file name, not the name the manifest gives.
        return Task.FromResult(MoveXml(item, Path.GetFileName(candidate.XmlPath)));
    }

    private ClaimResult ClaimWithoutManifest(
        OutboundCandidate candidate,
        string claimId,
        string claimDirectory)
    {
        // ClaimAsync only takes this route for a candidate without a manifest, which by
        // construction carries an XML. A candidate that carries neither is a caller bug rather
        // than a file fault, so it throws instead of being classified.
        var xmlPath = candidate.XmlPath
            ?? throw new ArgumentException("A candidate without a manifest carries its XML.", nameof(candidate));
        // This route has no crash point, because the single move either happens or leaves nothing
        // but an empty folder.
        var xmlName = Path.GetFileName(xmlPath);
        try
        {
            _fs.CreateDirectory(claimDirectory);
            _fs.Move(xmlPath, Path.Join(claimDirectory, xmlName), overwrite: false);
        }
        catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out var fault))
        {
            AtomicFile.TryDeleteEmptyDirectory(_fs, claimDirectory);
            return new ClaimResult(ClaimOutcome.NotClaimed, null, fault);
        }

        return new ClaimResult(
            ClaimOutcome.Claimed,
            new ClaimedItem(claimId, candidate.Branch, claimDirectory, null, xmlName),
            null);
    }

    public async Task<ClaimResult> CompleteAsync(ClaimedItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        string xmlName;
        try
        {
            xmlName = await ExpectedXmlNameAsync(item, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out var fault))
        {
            // A manifest that cannot be read keeps the claim as XmlPending with its fault, so
            // completion can be retried.
            return new ClaimResult(ClaimOutcome.XmlPending, item, fault);
        }

        return MoveXml(item, xmlName);
    }

    public async Task<ClaimRecovery> RecoverAsync(CancellationToken cancellationToken)
    {
        var items = new List<ClaimedItem>();
        var problems = new List<FileDiagnostic>();
        foreach (var folder in _fs.ListDirectories(_layout.WorkDirectory))
        {
            var claimId = Path.GetFileName(folder);
            // A folder whose name is not a claim id is reported and left untouched.
            if (!ClaimId.TryParse(claimId, out var branch) || branch is null)
            {
                problems.Add(new FileDiagnostic("claim_folder_unrecognised", null, claimId));
                continue;
            }

            var names = _fs.ListFiles(folder).Select(Path.GetFileName).OfType<string>().ToList();
            // With several manifests in one folder, the ordinally first wins, so recovery picks
            // the same one on every run.
            var manifestName = names.Where(PairNaming.IsManifest).Order(StringComparer.Ordinal).FirstOrDefault();
            if (manifestName is null)
            {
                // No manifest is not necessarily a fault: a run killed between creating the
                // folder and moving the manifest in leaves an honestly empty folder.
                var xmlName = names.Where(n => PairNaming.IsXml(n)).Order(StringComparer.Ordinal)
                    .FirstOrDefault();
                // A folder with neither a manifest nor an XML is neither reported nor removed.
                if (xmlName is not null)
                {
                    items.Add(new ClaimedItem(claimId, branch, folder, null, xmlName));
                }

                continue;
            }

            var item = new ClaimedItem(claimId, branch, folder, manifestName, null);
            string expected;
            try
            {
                expected = await ExpectedXmlNameAsync(item, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out var readFault))
            {
                // An unreadable manifest still returns its claim, without an XML name, next to the
                // diagnostic.
                problems.Add(new FileDiagnostic(readFault.Code(), branch));
                items.Add(item);
                continue;
            }

            if (names.Contains(expected, StringComparer.Ordinal))
            {
                items.Add(item with { XmlFileName = expected });
                continue;
            }

            var result = MoveXml(item, expected);
            if (result.Outcome == ClaimOutcome.XmlPending && result.Fault is { } fault)
            {
                problems.Add(new FileDiagnostic(fault.Code(), branch));
            }

            items.Add(result.Item ?? item);
        }

        return new ClaimRecovery(items, problems);
    }

    /// <param name="xmlName">The XML's real name, taken from the manifest.</param>
    /// <remarks>
    ///     Never moves over an existing XML: <paramref name="xmlName"/> is the manifest's name and
    ///     is allowed to disagree with the file already in the folder, so an overwrite could
    ///     replace a pair that belongs to another completer.
    /// </remarks>
    private ClaimResult MoveXml(ClaimedItem item, string xmlName)
    {
        try
        {
            var xmlPath = FileNaming.JoinUnderRoot(_layout.BranchDirectory(MasterFolder.Outbound, item.Branch), xmlName);
            var destination = FileNaming.JoinUnderRoot(item.ClaimDirectory, xmlName);
            // An XML already at the destination counts as done. The claim is marked complete
            // without moving anything over it.
            if (_fs.FileExists(destination))
            {
                return new ClaimResult(ClaimOutcome.Claimed, item with { XmlFileName = xmlName }, null);
            }

            // The legacy outbound folder is looked at only when the branch folder has no such XML.
            if (!_fs.FileExists(xmlPath))
            {
                // A producer that followed the legacy paths may have left the XML in the legacy
                // outbound folder.
                var legacy = FileNaming.JoinUnderRoot(_layout.LegacyOutboundDirectory(item.Branch), xmlName);
                if (_fs.FileExists(legacy))
                {
                    xmlPath = legacy;
                }
            }

            if (!_fs.FileExists(xmlPath))
            {
                // No XML in either place is not a fault: the claim stays Claimed with its XML name
                // still unset.
                return new ClaimResult(ClaimOutcome.Claimed, item, null);
            }

            // If a file appears at the destination after the check, this move throws. A classified
            // fault then returns XmlPending rather than overwriting.
            _fs.Move(xmlPath, destination, overwrite: false);
            return new ClaimResult(ClaimOutcome.Claimed, item with { XmlFileName = xmlName }, null);
        }
        catch (Exception ex) when (FileFaultClassifier.TryClassify(ex, out var fault))
        {
            return new ClaimResult(ClaimOutcome.XmlPending, item, fault);
        }
    }

    private async Task<string> ExpectedXmlNameAsync(ClaimedItem item, CancellationToken cancellationToken)
    {
        var manifestPath = item.ManifestPath;
        // A claim without a manifest path or a manifest name is treated as manifest-less,
        // whichever of the two is missing.
        if (manifestPath is null || item.ManifestFileName is not { } manifestName)
        {
            // A manifest-less claim carries the XML itself, so its name is already known.
            return item.XmlFileName ?? throw new InvalidOperationException(
                "A claim without a manifest carries its XML.");
        }

        ManifestReadResult manifest;
        try
        {
            // The read is capped at MaxManifestBytes, so a larger file fails here rather than
            // being loaded whole.
            var bytes = await _fs
                .ReadAllBytesAsync(manifestPath, OutboundManifestReader.MaxManifestBytes, cancellationToken)
                .ConfigureAwait(false);
            manifest = OutboundManifestReader.Read(bytes);
        }
        catch (FileTooLargeException)
        {
            // An oversized manifest is not this consumer's to judge. Completion falls back to the
            // manifest-named XML so the pair stays recoverable instead of wedging in the claim
            // folder.
            manifest = new ManifestReadResult(ManifestReadOutcome.Invalid, null, "maxBytes", null);
        }

        // The name comes from the manifest's own name and the read result, including the Invalid
        // result built for an oversized file.
        return PairNaming.ExpectedXmlName(manifestName, manifest);
    }
}
