/*
 * Runs one pass of health self-checks and returns a HealthSelfCheckV1 whose Passed flag is true
 * only when no failure was recorded. Local checks come first: a mapped-drive root and the tree
 * findings, then a write-move-delete probe, lease ownership, outbound folder breadth and disk
 * level, which run only when the tree check passed. It then queries server health and, for each
 * company with a stored secret, the capabilities endpoint, to catch rejected keys and mode
 * mismatches. Clock skew is judged from the first server date found. AddOnce de-duplicates
 * failures, and report-only findings go to Warnings.
 */
using Lanmedor.Api;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Disk;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Core.Naming;
using Lanmedor.Engine.Monitoring.Disk;
using Lanmedor.FileContract;
using Lanmedor.Settings;
using CompanyMode = Lanmedor.Core.Domain.CompanyMode;
using DiskLevel = Lanmedor.Core.Disk.DiskLevel;

namespace Lanmedor.Engine.Monitoring.SelfCheck
{
    /// <summary>Runs the §11.9 self-checks.</summary>
    public sealed class SelfCheckRunner
    {
        private readonly IRpFileSystem _fs;
        private readonly FileContractLayout _layout;
        private readonly TreeGuard _treeGuard;
        private readonly DiskMonitor _diskMonitor;
        private readonly RpApiClient _apiClient;
        private readonly ISecretStore _secretStore;
        /// <summary>
        /// Companies checked on each run; any without a stored secret is skipped without a failure.
        /// </summary>
        private readonly IReadOnlyList<Company> _companies;
        private readonly TimeProvider _time;
        /// <summary>
        /// Largest tolerated gap, in either direction, between server time and local receipt time.
        /// </summary>
        private readonly TimeSpan _clockSkewThreshold;
        /// <summary>
        /// This and the two optional fields below may be null; each null skips its check entirely.
        /// </summary>
        private readonly RootOwnerLease? _lease;
        private readonly IRootDriveProbe? _rootDrives;
        private readonly IFolderAclReader? _folderAcl;

        /// <summary>
        /// Assigned only at the end of RunAsync, so an exception mid-run leaves the previous run's
        /// list in place.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; private set; } = [];

        public SelfCheckRunner(
            IRpFileSystem fs,
            FileContractLayout layout,
            TreeGuard treeGuard,
            DiskMonitor diskMonitor,
            RpApiClient apiClient,
            ISecretStore secretStore,
            IReadOnlyList<Company> companies,
            TimeProvider time,
            TimeSpan clockSkewThreshold,
            RootOwnerLease? lease = null,
            IRootDriveProbe? rootDrives = null,
            IFolderAclReader? folderAcl = null)
        {
            ArgumentNullException.ThrowIfNull(fs);
            ArgumentNullException.ThrowIfNull(layout);
            ArgumentNullException.ThrowIfNull(treeGuard);
            ArgumentNullException.ThrowIfNull(diskMonitor);
            ArgumentNullException.ThrowIfNull(apiClient);
            ArgumentNullException.ThrowIfNull(secretStore);
            ArgumentNullException.ThrowIfNull(companies);
            ArgumentNullException.ThrowIfNull(time);
            // Zero or negative is rejected; with the strict comparison below, a zero threshold
            // would flag any nonzero skew.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(clockSkewThreshold, TimeSpan.Zero);

            // Wrapped with a reparse guard over the root and data root, so every file operation in
            // this class goes through it.
            _fs = ReparseGuardedFileSystem.Over(fs, layout.Root, layout.DataRoot);
            _layout = layout;
            _treeGuard = treeGuard;
            _diskMonitor = diskMonitor;
            _apiClient = apiClient;
            _secretStore = secretStore;
            _companies = companies;
            _time = time;
            _clockSkewThreshold = clockSkewThreshold;
            _lease = lease;
            _rootDrives = rootDrives;
            _folderAcl = folderAcl;
        }

        public async Task<HealthSelfCheckV1> RunAsync(CancellationToken cancellationToken)
        {
            var failed = new List<SelfCheckFailure>();
            var warnings = new List<string>();

            // A root on a mapped drive letter fails the check (§11.9).
            if (_rootDrives is not null && IsMappedDriveRoot(_layout.Root, _rootDrives))
            {
                AddOnce(failed, SelfCheckFailure.RootMappedDrive);
            }

            var tree = _treeGuard.EnsureTree();
            foreach (var finding in tree.Findings)
            {
                // Unknown finding codes fall back to RootNotWritable; that and a
                // "root_not_writable" finding together still record one entry.
                var failure = finding.Code switch
                {
                    "root_unreachable" => SelfCheckFailure.RootUnreachable,
                    "root_not_writable" => SelfCheckFailure.RootNotWritable,
                    "reparse_point_refused" => SelfCheckFailure.ReparsePointRefused,
                    _ => SelfCheckFailure.RootNotWritable,
                };
                AddOnce(failed, failure);
            }

            // Reachability and identity must both hold before trusting the root as writable
            // (§8.2, F11).
            if (tree.Passed && await AclRoundTripAsync(cancellationToken).ConfigureAwait(false) is { } probeFailure)
            {
                // Because && short-circuits, the probe runs only after the tree passed; a null
                // probe result means the round trip succeeded.
                AddOnce(failed, probeFailure);
            }

            // Own-token lease: losing it degrades (§4.6, §5.11); not to own root is §8.2.
            if (tree.Passed && _lease is not null
                && await _lease.TickAsync(cancellationToken).ConfigureAwait(false) == RootOwnership.OwnedElsewhere)
            {
                // Only OwnedElsewhere is a failure; any other ownership state from TickAsync is
                // not reported here.
                AddOnce(failed, SelfCheckFailure.RootOwnedElsewhere);
            }

            // Report-only (§11.7): an over-broad outbound folder is a warning, not a failure.
            if (tree.Passed && _folderAcl is not null && OutboundWriteCheck.IsTooBroad(_layout, _fs, _folderAcl))
            {
                // Goes to Warnings rather than failed, so Passed is unaffected.
                warnings.Add("outbound_write_too_broad");
            }

            // Critically low disk space fails the self-check (§6.8, §11.9).
            if (tree.Passed && _diskMonitor.CheckBoth(_layout.Root, _layout.DataRoot).WorstLevel == DiskLevel.Critical)
            {
                // Only the Critical level fails; lower disk levels pass.
                AddOnce(failed, SelfCheckFailure.FreeSpaceCritical);
            }

            // Queried even when local checks have already failed.
            var health = await _apiClient.GetHealthAsync(cancellationToken).ConfigureAwait(false);
            if (!health.IsAccepted)
            {
                AddOnce(failed, SelfCheckFailure.ServerUnreachable);
            }

            // The health response's date is preferred; capabilities responses only fill it in
            // while it is still null.
            var serverDate = health.ServerDate;
            foreach (var company in _companies)
            {
                var secret = await _secretStore.GetAsync(company.CompanyId, cancellationToken).ConfigureAwait(false);
                if (secret is null)
                {
                    // No secret means no API call for this company.
                    continue;
                }

                var caller = new ApiCaller(company.CompanyId, secret, company.Mode);
                var capabilities = await _apiClient.GetCapabilitiesAsync(caller, cancellationToken).ConfigureAwait(false);
                serverDate ??= capabilities.ServerDate;
                // A permanent unexpected_response counts as an unreachable server, not a bad key,
                // and skips the mode check.
                if (capabilities.Classification is { Class: ErrorClass.Permanent, Code: "unexpected_response" })
                {
                    AddOnce(failed, SelfCheckFailure.ServerUnreachable);
                    continue;
                }

                if (!capabilities.IsAccepted)
                {
                    // Any other rejection counts as an invalid key.
                    AddOnce(failed, SelfCheckFailure.KeyInvalid);
                    continue;
                }

                // A mismatched mode is reported, never silently adapted to (§11.9).
                var serverMode = capabilities.Value?.Mode;
                // Any mode other than Live expects "sandbox".
                var expected = company.Mode == CompanyMode.Live ? "live" : "sandbox";
                if (serverMode is not null
                    && !string.Equals(serverMode, expected, StringComparison.Ordinal))
                {
                    // A server that reports no mode passes; a Live company whose server reports
                    // "sandbox" records KeyInvalid.
                    AddOnce(failed, SelfCheckFailure.KeyInvalid);
                }
            }

            // Example: threshold 5 minutes, server 12:00:00, local receipt 12:06:00 gives 6
            // minutes, above the threshold, so ClockSkew is recorded; a gap exactly equal to the
            // threshold passes.
            if (serverDate is not null
                && (serverDate.LocalReceivedUtc - serverDate.ServerDateUtc).Duration() > _clockSkewThreshold)
            {
                AddOnce(failed, SelfCheckFailure.ClockSkew);
            }

            // Published just before the result is built.
            Warnings = warnings;
            return new HealthSelfCheckV1
            {
                CheckedAtUtc = _time.GetUtcNow(),
                Passed = failed.Count == 0,
                FailedChecks = failed,
            };
        }

        /// <summary>
        /// The probe failure, or <c>null</c> when the root is writable and reachable (F11).
        /// </summary>
        private async Task<SelfCheckFailure?> AclRoundTripAsync(CancellationToken cancellationToken)
        {
            // The GUID in the name gives each probe its own file, so concurrent runs do not share
            // one.
            var probePath = FileNaming.JoinUnderRoot(
                _layout.WorkDirectory, $".rp-selfcheck-{Guid.NewGuid():N}.tmp");
            var confirmedPath = probePath + ".ok";
            try
            {
                // Ensures the work directory exists before the write.
                _fs.CreateDirectory(_layout.WorkDirectory);
                await _fs.WriteDurableAsync(
                    probePath, "rp"u8.ToArray(), cancellationToken).ConfigureAwait(false);
                // Moving and then deleting also tests rename and delete rights, not just write.
                _fs.Move(probePath, confirmedPath);
                _fs.DeleteFile(confirmedPath);
                return null;
            }
            catch (Exception fault) when (FileFaultClassifier.TryClassify(fault, out var kind))
            {
                // Both paths are cleared because the fault may come before or after the move;
                // unclassified exceptions skip this and propagate out of RunAsync.
                TryDelete(probePath);
                TryDelete(confirmedPath);
                // AccessDenied maps to AclInsufficient; every other classified fault maps to
                // RootNotWritable.
                return kind == FileFaultKind.AccessDenied
                    ? SelfCheckFailure.AclInsufficient
                    : SelfCheckFailure.RootNotWritable;
            }
        }

        /// <summary>
        /// Whether <paramref name="root"/> sits on a drive letter the reader reports as
        /// mapped (§8.1). A UNC root names no drive letter and is not a mapped drive.
        /// </summary>
        public static bool IsMappedDriveRoot(string root, IRootDriveProbe drives)
        {
            ArgumentNullException.ThrowIfNull(root);
            ArgumentNullException.ThrowIfNull(drives);
            // Example: "Z:\data" with Z classified Remote gives true; "\\server\share" fails the
            // colon test; a lowercase letter is uppercased before Classify.
            return root.Length >= 2
                && char.IsAsciiLetter(root[0])
                && root[1] == ':'
                && drives.Classify(char.ToUpperInvariant(root[0])) == RootDriveKind.Remote;
        }

        /// <summary>
        /// Best-effort cleanup: classified file faults are swallowed so they cannot replace the
        /// probe's own result.
        /// </summary>
        private void TryDelete(string path)
        {
            try
            {
                _fs.DeleteFile(path);
            }
            catch (Exception cleanupFault) when (FileFaultClassifier.TryClassify(cleanupFault, out _))
            {
            }
        }

        /// <summary>
        /// A linear Contains keeps the list in first-recorded order with no duplicates.
        /// </summary>
        private static void AddOnce(List<SelfCheckFailure> failed, SelfCheckFailure failure)
        {
            if (!failed.Contains(failure))
            {
                failed.Add(failure);
            }
        }
    }
}
