/*
 * Turns a status event into a `.status.json` file in one branch's STATUS or ERROR folder. The
 * event must belong to its configured branch, must not be ACKNOWLEDGED_BY_ERP, and must pass the
 * rp-status-event.v1 schema before any folder is touched. Its file name is then built from the
 * event's kind. Candidate names are tried with suffixes derived from the event id. A name already
 * taken in the target folder or the branch's ACK folder ends the search only when that file holds
 * the same event id, so repeated calls return the earlier file. The installation-warning method
 * repeats one write per configured branch and collects file faults per branch.
 */
using System.IO;
using System.Text.Json;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>
/// Writes a branch's `*.status.json` files. A state event is named by its axis
/// and sequence, and a warning by its reason code. When a name is already taken
/// by the same event, the existing file is returned instead of writing a new one.
/// </summary>
public sealed class StatusFileWriter {
    /// <summary>
    /// Appended to a document warning's suffix, and cut off an installation warning's generated
    /// name so it can be passed back as the separate extension.
    /// </summary>
    private const string StatusExtension = ".status.json";

    private readonly FileContractLayout _layout;
    private readonly IRpFileSystem _fs;

    public StatusFileWriter(FileContractLayout layout, IRpFileSystem fs) {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        _layout = layout;
        // Every existence check, read and write below goes through the wrapper built over the
        // layout root and data root, not through the file system passed in.
        _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
    }

    /// <summary>
    /// Writes one status event (or status-warning) file. <paramref name="folder"/>
    /// selects STATUS or ERROR. <paramref name="baseName"/> is required for a state
    /// event and for a document warning, and must be null for an installation warning.
    /// </summary>
    public async Task<StatusWriteResult> WriteAsync(
        MasterFolder folder,
        ErpBranch branch,
        string? baseName,
        StatusEventV1 statusEvent,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(branch);
        ArgumentNullException.ThrowIfNull(statusEvent);
        if (folder is not (MasterFolder.Status or MasterFolder.Error)) {
            throw new ArgumentOutOfRangeException(nameof(folder), folder, "Status files go to STATUS or ERROR only.");
        }

        // The branch check runs before serializing, so an event for another branch is refused
        // before its schema is checked.
        EnsureSameBranch(branch, statusEvent);
        if (statusEvent.State == AxisState.AcknowledgedByErp) {
            throw new InvalidOperationException(
                "ACKNOWLEDGED_BY_ERP is RP-internal; no status file is written for it (contract §9.2).");
        }

        var content = ContractJson.Serialize(statusEvent);
        // Validation runs on the exact bytes that will be written, and before
        // BranchFolders.Ensure, so a failing event leaves no new folder behind.
        var report = ContractValidator.Validate(ContractSchema.StatusEventV1, content);
        if (!report.IsValid) {
            throw new InvalidOperationException(
                "A status event fails rp-status-event.v1 (" + report.FailedKeyword
                + " at '" + report.FailedLocation + "'); nothing was written.");
        }

        var (name, extension) = Name(baseName, statusEvent);
        var target = BranchFolders.Ensure(_fs, _layout, folder, branch);
        // The ACK folder is only probed here, never created or written to.
        var acknowledged = _layout.BranchDirectory(MasterFolder.Ack, branch);

        // Each suffix gives a new candidate name; if every one is taken by a different event the
        // loop falls through to the exception below.
        foreach (var suffix in AtomicFile.CandidateSuffixes(statusEvent.StatusEventId)) {
            var candidate = name + suffix;
            // The extension is kept apart, so only the base name plus suffix is fitted. A document
            // warning's reason code and sequence sit in the extension and are never shortened.
            var fileName = AtomicFile.FitStem(target, candidate, extension, statusEvent.StatusEventId) + extension;
            var path = FileNaming.JoinUnderRoot(target, fileName);
            // A plain join suffices because this path is only checked for existence and read,
            // never written.
            var acked = Path.Join(acknowledged, fileName);
            // A file in STATUS or ERROR takes precedence over one of the same name in ACK.
            var existing = _fs.FileExists(path)
                ? path
                : (_fs.FileExists(acked) ? acked : null);
            if (existing is null) {
                // Writes without overwriting. A file appearing between the check and the write is
                // not replaced.
                await AtomicFile.WriteAsync(_fs, path, content,
                    overwrite: false, cancellationToken).ConfigureAwait(false);
                return new StatusWriteResult(path, Written: true);
            }

            // An occupied name is answered only by the very event that created it.
            if (await HasEventIdAsync(existing, statusEvent.StatusEventId, cancellationToken).ConfigureAwait(false)) {
                // The returned path may lie in the ACK folder rather than the target folder.
                return new StatusWriteResult(existing, Written: false);
            }
        }

        throw new IOException("No free status file name in the branch.");
    }

    /// <summary>
    /// Writes a warning with the given reason code and no document base name into
    /// the STATUS folder of every configured branch of every company. A classified
    /// file fault is reported for its branch instead of being thrown.
    /// </summary>
    public async Task<IReadOnlyList<BranchWriteResult>> WriteInstallationWarningAsync(
        string reasonCode,
        DateTimeOffset observedAtUtc,
        Func<string, int> sequenceFor,
        CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrEmpty(reasonCode);
        ArgumentNullException.ThrowIfNull(sequenceFor);

        // The year is taken once from the observation time, so every branch in this call shares
        // it.
        var year = _layout.YearOf(observedAtUtc);
        var results = new List<BranchWriteResult>();
        foreach (var company in _layout.Companies) {
            // One sequence per company, reused for all of that company's branches.
            var sequence = sequenceFor(company.CompanyId);
            foreach (var configured in company.Branches) {
                var branch = new ErpBranch(year, configured.Module, configured.Dic);
                var statusEvent = StatusEvents.InstallationWarning(
                    company, branch, reasonCode, sequence, observedAtUtc);
                try {
                    var result = await WriteAsync(
                        MasterFolder.Status, branch, baseName: null, statusEvent, cancellationToken)
                        .ConfigureAwait(false);
                    // A null fault marks success; it is also returned when an identical event file
                    // already existed.
                    results.Add(new BranchWriteResult(branch, result.Path, null));
                } catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var fault)) {
                    results.Add(new BranchWriteResult(branch, null, fault));
                }
            }
        }

        return results;
    }

    private void EnsureSameBranch(ErpBranch branch, StatusEventV1 statusEvent) {
        // Null for a branch with no configured company, which then fails the check below.
        var configured = _layout.CompanyFor(branch.Module, branch.Dic);
        if (!string.Equals(statusEvent.Dic, branch.Dic, StringComparison.Ordinal)
            || WireMap.Module(statusEvent.ModuleId) != branch.Module
            || configured is null || !string.Equals(configured.CompanyId, statusEvent.CompanyId, StringComparison.Ordinal)) {
            throw new InvalidOperationException("A status file may only be written into its own configured branch (AC-11).");
        }
    }

    /// <summary>The base name and extension of the status file.</summary>
    private static (string Name, string Extension) Name(string? baseName, StatusEventV1 statusEvent) {
        // State event: the base name stays the stem, and the extension is built from the wire axis
        // and the sequence.
        if (statusEvent.Kind == StatusKind.State) {
            ArgumentException.ThrowIfNullOrEmpty(baseName);
            var axis = statusEvent.Axis
                ?? throw new InvalidOperationException("A state event carries an axis.");
            return (baseName, FileNaming.StatusSuffix(
                WireMap.Axis(axis), statusEvent.Sequence));
        }

        var reasonCode = statusEvent.ReasonCode
            ?? throw new InvalidOperationException("A warning carries a reason code.");
        // A warning without a direction is an installation warning and must have no base name.
        if (statusEvent.Direction is null) {
            if (baseName is not null) {
                throw new ArgumentException("An installation warning has no document base name.", nameof(baseName));
            }

            var warning = FileNaming.WarningFileName(reasonCode, statusEvent.ObservedAtUtc);
            var extensionLength = StatusExtension.Length;
            // Strips the last 12 characters. A generated name "abc.status.json" becomes stem "abc"
            // with extension ".status.json".
            return (warning[..^extensionLength], StatusExtension);
        }

        ArgumentException.ThrowIfNullOrEmpty(baseName);
        // Document warning: the extension is built with the invariant culture. Reason code "X", if
        // sanitizing leaves it unchanged, and sequence 42 give "__X__000042.status.json".
        return (baseName, string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"__{FileNaming.SanitizeComponent(reasonCode)}__{statusEvent.Sequence:D6}{StatusExtension}"));
    }

    private async Task<bool> HasEventIdAsync(string path, string statusEventId, CancellationToken cancellationToken) {
        try {
            // Reads at most 65536 bytes. A larger file, or content that is not valid JSON, counts
            // as a different event and the caller tries the next suffix. Other I/O errors
            // propagate.
            var content = await _fs.ReadAllBytesAsync(path, 65536L, cancellationToken)
                .ConfigureAwait(false);
            // A null deserialization result yields a null id, which never equals the given id.
            return string.Equals(JsonSerializer.Deserialize<StatusEventV1>(
                content, ContractJsonContext.Default.StatusEventV1)?.StatusEventId, statusEventId, StringComparison.Ordinal);
        } catch (Exception exception) when (exception is JsonException or FileTooLargeException) {
            return false;
        }
    }
}
