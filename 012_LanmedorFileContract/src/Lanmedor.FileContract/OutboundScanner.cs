/*
 * Turns the outbound branch folders into move candidates, either manifest/XML pairs or lone XML
 * files, and gathers diagnostics and file-system faults along the way. ScanAsync lists outbound
 * and expires old claims. It then walks every configured branch of every company under the current
 * year, probes year-named legacy folders at most once per interval, and finally prunes per-path
 * state for paths this scan did not see. State carries between scans: first-seen times for grace
 * periods, (path, code) pairs so each diagnostic is emitted once, retry deferrals, stability
 * observations and cached issue years. Callers feed results back through Defer and
 * RememberClaimedWithoutManifest, which change what later scans return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Rp.Xml;

namespace Lanmedor.FileContract;

public sealed class OutboundScanner
{
    /// <summary>
    /// Minimum gap between two legacy-folder probes, enforced through _nextLegacyProbe.
    /// </summary>
    public static readonly TimeSpan LegacyProbeInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Age at which ForgetOldClaims drops a claim; an entry exactly this old is dropped too.
    /// </summary>
    public static readonly TimeSpan ClaimMemory = TimeSpan.FromHours(24);

    /// <summary>
    /// Cap on _claimedWithoutManifest; at the cap, RememberClaimedWithoutManifest evicts the entry
    /// with the earliest claim time before adding.
    /// </summary>
    private const int MaxRememberedClaims = 10_000;

    /// <summary>
    /// Issue years below this are reported as implausible and replaced by the current period.
    /// </summary>
    private const int MinPlausibleYear = 2000;

    private readonly FileContractLayout _layout;

    private readonly IRpFileSystem _fs;

    private readonly TimeProvider _clock;

    /// <summary>
    /// Clock time each path was first listed, kept until Prune drops the path; every grace-period
    /// check measures from it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _firstSeen = new(StringComparer.Ordinal);

    /// <summary>
    /// (path, diagnostic code) pairs already emitted, so Report yields each finding once until the
    /// path disappears from a scan.
    /// </summary>
    private readonly HashSet<(string Path, string Code)> _reported = [];

    // path -> (failures, next attempt)
    private readonly Dictionary<string, (int Attempts, DateTimeOffset NextAttempt)> _deferred = new(StringComparer.Ordinal);

    // XML path -> observation; restarts whenever the file's length or write time changes
    private readonly Dictionary<string, Observation> _stability = new(StringComparer.Ordinal);

    // path -> (length, written, plausible year): issue-date extraction is deterministic per content
    private readonly Dictionary<string, (long Length, DateTimeOffset Written, int Year)> _issueYears = new(StringComparer.Ordinal);

    // XML path -> clock time of its claim; bounded in count and age
    private readonly Dictionary<string, DateTimeOffset> _claimedWithoutManifest = new(StringComparer.OrdinalIgnoreCase);

    // year folder under outbound/: named after the period only, so it is checked by probe, not walk
    private readonly Dictionary<string, FileDiagnostic> _legacyReported = new(StringComparer.Ordinal);

    /// <summary>
    /// MinValue makes the first scan always run the legacy probe.
    /// </summary>
    private DateTimeOffset _nextLegacyProbe = DateTimeOffset.MinValue;

    public OutboundScanner(FileContractLayout layout, IRpFileSystem fs, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(clock);

        _layout = layout;
        _fs = fs;
        _clock = clock;
    }

    /// <summary>
    /// Returns candidates, new diagnostics, faults and legacy findings that have cleared. Branch
    /// scans run sequentially and share the seen set, which Prune uses afterwards to forget
    /// vanished paths.
    /// </summary>
    public async Task<OutboundScan> ScanAsync(CancellationToken cancellationToken)
    {
        var now = _clock.GetUtcNow();
        var candidates = new List<OutboundCandidate>();
        var diagnostics = new List<FileDiagnostic>();
        var faults = new List<FileDiagnostic>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        var outbound = _layout.MasterDirectory(MasterFolder.Outbound);

        IReadOnlyList<string> children;

        try
        {
            children = _fs.ListDirectories(outbound);
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
        {
            // If outbound itself cannot be listed, the scan stops with one branchless fault, and
            // claim expiry and pruning are skipped, so all remembered state survives unchanged.
            return new OutboundScan([], [], [new(FileFaultClassifier.Code(kind), null, null)], null);
        }

        // Expiring claims before the branch walk keeps stale claims from blocking manifests in
        // this scan.
        ForgetOldClaims(now);

        foreach (var configured in _layout.Companies.SelectMany(c => c.Branches))
        {
            await ScanBranchAsync(configured, now, candidates, diagnostics, faults, seen, cancellationToken).ConfigureAwait(false);
        }

        var cleared = new List<FileDiagnostic>();

        if (now >= _nextLegacyProbe)
        {
            // The next probe is scheduled before probing, so a probe that only yields faults still
            // waits a full interval.
            _nextLegacyProbe = now + LegacyProbeInterval;
            // Reuses the outbound listing taken at the start of this scan.
            ProbeLegacyYears(children, diagnostics, faults, cleared);
        }

        // Runs after every branch has added its paths to seen; paths in branches that failed to
        // list are not in seen, so their state is dropped.
        Prune(seen);

        return new OutboundScan(candidates, diagnostics, faults, cleared);
    }

    /// <summary>
    /// Only XML-only candidates are remembered. Later scans report a manifest that turns up for
    /// such an XML as manifest_after_claim instead of making it a candidate.
    /// </summary>
    public void RememberClaimedWithoutManifest(OutboundCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        if (candidate.ManifestPath is not null || candidate.XmlPath is not { } xmlPath)
        {
            return;
        }

        if (_claimedWithoutManifest.Count >= MaxRememberedClaims)
        {
            // MinBy scans all entries for the earliest claim time. For example, with 10,000
            // entries, the oldest goes before the new path is stored.
            _claimedWithoutManifest.Remove(_claimedWithoutManifest.MinBy(p => p.Value).Key);
        }

        _claimedWithoutManifest[xmlPath] = _clock.GetUtcNow();
    }

    private void ForgetOldClaims(DateTimeOffset now)
    {
        // Materialised with ToList because removing entries while enumerating the dictionary would
        // throw.
        foreach (var path in _claimedWithoutManifest.Where(p => now - p.Value >= ClaimMemory).Select(p => p.Key).ToList())
        {
            _claimedWithoutManifest.Remove(path);
        }
    }

    /// <summary>
    /// Counts consecutive deferrals per candidate key and sets the next attempt to now plus the
    /// backoff for that count: the first deferral uses Backoff(1), a second uses Backoff(2). The
    /// scan looks deferrals up by manifest path or lone XML path, and Prune drops them once the
    /// path is gone.
    /// </summary>
    public void Defer(OutboundCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        var attempts = _deferred.TryGetValue(candidate.Key, out var previous) ? previous.Attempts + 1 : 1;

        _deferred[candidate.Key] = (attempts, _clock.GetUtcNow() + RetryPolicy.Backoff(attempts));
    }

    /// <summary>
    /// Accepts exactly four ASCII digits, so "2024" gives 2024 while "24", "20245" or "２０２４" are
    /// rejected.
    /// </summary>
    private static bool IsYear(string name, out int year)
    {
        year = 0;

        if (name.Length != 4 || name.AsSpan().ContainsAnyExceptInRange('0', '9'))
        {
            return false;
        }

        year = int.Parse(name, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Collects candidates from one branch folder of the current year. Manifests are handled first
    /// so that the XML names they claim are known before the lone-XML pass.
    /// </summary>
    private async Task ScanBranchAsync(
        Branch configured,
        DateTimeOffset now,
        List<OutboundCandidate> candidates,
        List<FileDiagnostic> diagnostics,
        List<FileDiagnostic> faults,
        HashSet<string> seen,
        CancellationToken cancellationToken)
    {
        // Paths, retry state and the stability window carry over a year boundary: only the reported
        // year needs updating, or December files become unmovable in January.
        var scanBranch = new ErpBranch(_layout.YearOf(now), configured.Module, configured.Dic);
        var directory = _layout.BranchDirectory(MasterFolder.Outbound, scanBranch);

        IReadOnlyList<string> files;

        try
        {
            // A branch folder that does not exist yet is silently skipped, with no fault.
            if (!_fs.DirectoryExists(directory))
            {
                return;
            }

            var moduleDir = Path.Join(_layout.MasterDirectory(MasterFolder.Outbound), configured.Module.ToWire());

            // A reparse point at module or branch level is refused. The directory goes into seen
            // so its diagnostic is not pruned and re-emitted on every scan.
            if (_fs.IsReparsePoint(moduleDir) || _fs.IsReparsePoint(directory))
            {
                Report(directory, new("reparse_point_refused", scanBranch), diagnostics);
                seen.Add(directory);
                return;
            }

            files = _fs.ListFiles(directory);
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
        {
            // A classified listing fault skips the branch; its files stay out of seen, so their
            // state is pruned this scan.
            faults.Add(new(FileFaultClassifier.Code(kind), scanBranch));
            return;
        }

        // OfType drops any null names before the ordinal name set is built.
        var names = files.Select(Path.GetFileName).OfType<string>().ToList();
        var nameSet = names.ToHashSet(StringComparer.Ordinal);
        // inProgress holds the targets of every tmp file regardless of age. freshInProgress holds
        // only targets of tmp files younger than the grace period; computing it also records
        // first-seen times for those tmp files.
        var inProgress = PairNaming.TmpTargets(names);
        var freshInProgress = PairNaming.TmpTargets(
            names.Where(n => PairNaming.IsTmp(n) && now - FirstSeen(Path.Join(directory, n), now) < _layout.Options.GracePeriod));
        // Case-insensitive, so a claimed name hides its XML even when the folder's casing differs.
        var claimedXml = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in names.Where(PairNaming.IsManifest))
        {
            var manifestPath = Path.Join(directory, name);
            // Added to seen before any read, so first-seen and deferral state survive a failed
            // read.
            seen.Add(manifestPath);

            // Recorded before the read, so the grace period for a manifest with no partner starts
            // at its first listing.
            var firstSeen = FirstSeen(manifestPath, now);

            ManifestReadResult manifest;

            try
            {
                if (IsReparsePoint(manifestPath, scanBranch, name, diagnostics))
                {
                    continue;
                }

                manifest = await ReadManifestAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
            {
                // A classified read fault skips this manifest only; the remaining manifests are
                // still read.
                faults.Add(new(FileFaultClassifier.Code(kind), scanBranch, name));
                continue;
            }

            var expected = PairNaming.ExpectedXmlName(name, manifest);

            // Staged or past data — the XML either waits for its turn or is already processed and
            // only leaves the folder as a pair.
            claimedXml.Add(expected);
            // Also claims the XML sharing the manifest's base name, so it is not picked up as a
            // lone XML when the manifest names a different partner.
            claimedXml.Add(PairNaming.ManifestBase(name) + ".xml");

            // Deferral is checked after claiming, so a postponed manifest still keeps its XML out
            // of the lone-XML pass.
            if (_deferred.TryGetValue(manifestPath, out var postponed) && postponed.NextAttempt > now)
            {
                continue;
            }

            // A valid manifest names its partner, so a multi-part name in the folder (or one due to
            // appear) must not split the set.
            var xmlPath = Path.Join(directory, expected);

            // The listing is checked first; the disk check catches a partner created after
            // listing. A classified fault there counts as absent.
            if (!nameSet.Contains(expected) && !SafeExists(xmlPath))
            {
                if (inProgress.Contains(expected))
                {
                    // Resets first-seen while the partner is still being written as a tmp file, so
                    // the grace period restarts once the rename lands.
                    _firstSeen[manifestPath] = now;
                }
                else if (WasClaimedWithoutManifest(directory, name, expected))
                {
                    Report(manifestPath, new("manifest_after_claim", scanBranch, name), diagnostics);
                }
                else if (manifest.Manifest is null || now - firstSeen >= _layout.Options.GracePeriod)
                {
                    // The branch model has no year: candidate classification picks the current period.
                    candidates.Add(new(scanBranch, manifestPath, null));
                }

                continue;
            }

            // A reparse-point partner or a fault on checking it skips the pair; the finding was
            // already recorded.
            if (SafeIsReparsePoint(xmlPath, scanBranch, expected, diagnostics, faults))
            {
                continue;
            }

            // Null means a read fault was added to faults; otherwise the year may have fallen back
            // to the current period.
            var year = await IssueYearAsync(xmlPath, now, scanBranch, expected, diagnostics, faults, cancellationToken).ConfigureAwait(false);

            if (year is not int filingYear)
            {
                continue; // a read fault was already reported
            }

            // An unparseable or implausible issue date must not strand a genuine declaration in the
            // dashboard: it is reported above, and the pair files under the current period like any
            // fresh declaration.
            candidates.Add(new(scanBranch with { Year = filingYear }, manifestPath, xmlPath));
        }

        // Second pass over every non-manifest name, including tmp files and anything unsupported.
        foreach (var name in names.Where(n => !PairNaming.IsManifest(n)))
        {
            var path = Path.Join(directory, name);
            seen.Add(path);

            if (PairNaming.IsXml(name))
            {
                // Short-circuits, so only unclaimed XML files get the reparse check and the
                // stability check.
                var inspectXml = !claimedXml.Contains(name) && !SafeIsReparsePoint(path, scanBranch, name, diagnostics, faults);

                if (inspectXml &&
                    await StableXmlYearAsync(
                        path, name, inProgress, freshInProgress, now, scanBranch, diagnostics, cancellationToken).ConfigureAwait(false) is { } year)
                {
                    // A deferred lone XML is withheld until its next attempt time, yet its
                    // stability observation keeps advancing.
                    if (!_deferred.TryGetValue(path, out var postponed) || postponed.NextAttempt <= now)
                    {
                        candidates.Add(new(scanBranch with { Year = year }, null, path));
                    }
                }
            }
            else
            {
                // Tmp and unknown files are reported only after the grace period since first
                // listing, and once per path and code.
                var id = PairNaming.IsTmp(name) ? "tmp_file_stale" : "unsupported_file";

                if (now - FirstSeen(path, now) >= _layout.Options.GracePeriod)
                {
                    Report(path, new(id, scanBranch, name), diagnostics);
                }
            }
        }
    }

    /// <summary>
    /// Yields a filing year for a lone XML only when it is stable: the same length and write time
    /// seen on at least two scans, with StabilityWindow elapsed since the observation began. For
    /// example, first seen at t0 it records Scans 1 and returns null; at t1, with nothing changed
    /// and t1 - t0 at least the window, it proceeds. Null means try again on a later scan.
    /// </summary>
    private async Task<int?> StableXmlYearAsync(
        string path,
        string name,
        HashSet<string> inProgress,
        HashSet<string> freshInProgress,
        DateTimeOffset now,
        ErpBranch scanBranch,
        List<FileDiagnostic> diagnostics,
        CancellationToken cancellationToken)
    {
        // An XML whose sibling is still writing under any suffix (per the contract's single prefix
        // rule) is not stable to move away, whatever its own last-write time.
        if (inProgress.Contains(PairNaming.ManifestNameOf(name)) || freshInProgress.Contains(name))
        {
            // A tmp for its manifest, or a fresh tmp for this XML itself, keeps the file
            // unmovable.
            return null;
        }

        try
        {
            var length = _fs.GetFileLength(path);
            var written = _fs.GetLastWriteTimeUtc(path);

            if (!_stability.TryGetValue(path, out var observation) ||
                observation.Length != length ||
                observation.WrittenUtc != written)
            {
                // Any change in length or write time restarts the observation at now and discards
                // the cached well-formedness and issue year.
                _stability[path] = new(length, written, now, 1, null, null);

                return null;
            }

            _stability[path] = observation with { Scans = observation.Scans + 1 };

            // Gates on the incremented count, so a second matching observation is enough once the
            // window has elapsed.
            if ((observation with { Scans = observation.Scans + 1 }).Scans < 2 ||
                now - observation.SinceUtc < _layout.Options.StabilityWindow)
            {
                return null;
            }

            // The content is read at most once per unchanged observation; later scans reuse the
            // stored result.
            if (_stability[path].WellFormed is null)
            {
                byte[] content;

                try
                {
                    content = await _fs.ReadAllBytesSharedAsync(path, 20 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
                }
                catch (FileTooLargeException)
                {
                    // A file over 20 MiB is checked as empty content rather than read.
                    content = [];
                }

                var wellFormed = WellFormed.Check(content);

                _stability[path] = _stability[path] with
                {
                    WellFormed = wellFormed,
                    IssueYear = wellFormed ? InvoiceFields.ReadIssueDate(content)?.Year : null,
                };
            }

            // A well-formed file's issue year, when present, goes through PlausibleYear; a missing
            // one yields the current period.
            if (_stability[path].WellFormed == true)
            {
                return PlausibleYear(_stability[path].IssueYear, now, path, scanBranch, name, diagnostics);
            }

            // Not yet well-formed: give it the grace period (it may still be writing this XML in
            // place, not as a tmp and rename), then file it under the current period.
            return now - _stability[path].SinceUtc >= _layout.Options.GracePeriod
                ? _layout.YearOf(now)
                : null;
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out _))
        {
            // Faults here are not reported and return null, so the file is simply re-examined on
            // the next scan.
            return null;
        }
    }

    /// <summary>
    /// Issue year for a paired XML, cached per path together with its length and write time so
    /// unchanged files are not re-read. Returns null only after adding a fault.
    /// </summary>
    private async Task<int?> IssueYearAsync(
        string path,
        DateTimeOffset now,
        ErpBranch scanBranch,
        string name,
        List<FileDiagnostic> diagnostics,
        List<FileDiagnostic> faults,
        CancellationToken cancellationToken)
    {
        try
        {
            var length = _fs.GetFileLength(path);
            var written = _fs.GetLastWriteTimeUtc(path);

            if (_issueYears.TryGetValue(path, out var cached) && cached.Length == length && cached.Written == written)
            {
                // A cache hit skips PlausibleYear, so the implausible-date diagnostic is not
                // re-emitted for unchanged content.
                return cached.Year;
            }

            int year;

            try
            {
                var content = await _fs.ReadAllBytesSharedAsync(path, 20 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
                year = PlausibleYear(InvoiceFields.ReadIssueDate(content)?.Year, now, path, scanBranch, name, diagnostics);
            }
            catch (FileTooLargeException)
            {
                // Too large to parse: the filing year is unknown, so current period.
                year = _layout.YearOf(now);
            }

            // Fallback years are cached as well, so an oversized or dateless file is not re-read
            // while unchanged.
            _issueYears[path] = (length, written, year);
            return year;
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
        {
            faults.Add(new(FileFaultClassifier.Code(kind), scanBranch, name));
            return null;
        }
    }

    /// <summary>
    /// With a current period of 2025: null gives 2025 with no report, 1999 gives 2025 and a report,
    /// 2026 is accepted, and 2027 gives 2025 and a report.
    /// </summary>
    private int PlausibleYear(int? issueYear, DateTimeOffset now, string path, ErpBranch scanBranch, string name, List<FileDiagnostic> diagnostics)
    {
        var current = _layout.YearOf(now);

        if (issueYear is not int year)
        {
            return current;
        }

        // Only gross implausibility is reported; such a file falls back to the current period.
        if (year < MinPlausibleYear || year > current + 1)
        {
            Report(path, new("issue_date_implausible", scanBranch, name), diagnostics);

            return current;
        }

        return year;
    }

    /// <summary>
    /// Can throw on file-system errors; callers either wrap it or sit inside a fault handler.
    /// </summary>
    private bool IsReparsePoint(string path, ErpBranch scanBranch, string name, List<FileDiagnostic> diagnostics)
    {
        if (!_fs.IsReparsePoint(path))
        {
            return false;
        }

        Report(path, new("reparse_point_refused", scanBranch, name), diagnostics);
        return true;
    }

    private bool SafeIsReparsePoint(
        string path,
        ErpBranch scanBranch,
        string name,
        List<FileDiagnostic> diagnostics,
        List<FileDiagnostic> faults)
    {
        try
        {
            return IsReparsePoint(path, scanBranch, name, diagnostics);
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
        {
            faults.Add(new(FileFaultClassifier.Code(kind), scanBranch, name));
            // On a fault it answers true, so the caller skips the file; the fault goes to faults
            // rather than diagnostics.
            return true;
        }
    }

    /// <summary>
    /// Checks the same two XML names that the manifest pass claims: the named partner and the one
    /// sharing the manifest's base name.
    /// </summary>
    private bool WasClaimedWithoutManifest(string directory, string manifestName, string xmlName)
    {
        return _claimedWithoutManifest.ContainsKey(Path.Join(directory, xmlName)) ||
               _claimedWithoutManifest.ContainsKey(Path.Join(directory, PairNaming.ManifestBase(manifestName) + ".xml"));
    }

    /// <summary>
    /// Reports branch folders under year-named outbound folders that hold XML files, once per
    /// folder, and returns earlier findings as cleared once a folder stops holding XML. Folders
    /// that faulted this time keep their finding.
    /// </summary>
    private void ProbeLegacyYears(
        IReadOnlyList<string> children,
        List<FileDiagnostic> diagnostics,
        List<FileDiagnostic> faults,
        List<FileDiagnostic> cleared)
    {
        var holding = new HashSet<string>(StringComparer.Ordinal);
        var unknown = new HashSet<string>(StringComparer.Ordinal);

        foreach (var child in children)
        {
            if (!IsYear(Path.GetFileName(child), out var year))
            {
                continue;
            }

            var yearDirectory = Path.Join(_layout.MasterDirectory(MasterFolder.Outbound),
                year.ToString("D4", CultureInfo.InvariantCulture));

            foreach (var configured in _layout.Companies.SelectMany(c => c.Branches))
            {
                var probeBranch = new ErpBranch(year, configured.Module, configured.Dic);
                var legacy = _layout.LegacyOutboundDirectory(probeBranch);

                try
                {
                    var moduleDirectory = Path.Join(yearDirectory, configured.Module.ToWire());

                    // Missing folders or reparse points at any level are skipped without a report
                    // and count as not holding, so an earlier finding for them clears.
                    if (!_fs.DirectoryExists(legacy) || _fs.IsReparsePoint(yearDirectory) ||
                        _fs.IsReparsePoint(moduleDirectory) || _fs.IsReparsePoint(legacy))
                    {
                        continue;
                    }

                    // Only XML files matter; a folder with only other files counts as empty.
                    if (!_fs.ListFiles(legacy).Select(Path.GetFileName).OfType<string>().Any(PairNaming.IsXml))
                    {
                        continue;
                    }

                    holding.Add(legacy);

                    var finding = new FileDiagnostic("outbound_legacy_year_folder", probeBranch);

                    // TryAdd emits a finding only the first time; the stored finding is what gets
                    // cleared later.
                    if (_legacyReported.TryAdd(legacy, finding))
                    {
                        diagnostics.Add(finding);
                    }
                }
                catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out var kind))
                {
                    // An unreadable folder is neither holding nor clear, so its earlier finding is
                    // kept.
                    unknown.Add(legacy);
                    faults.Add(new(FileFaultClassifier.Code(kind), probeBranch));
                }
            }
        }

        // Materialised before removal; this also clears findings whose year folder no longer
        // appears in the outbound listing.
        foreach (var (path, diagnostic) in _legacyReported.Where(r => !holding.Contains(r.Key) && !unknown.Contains(r.Key)).ToList())
        {
            _legacyReported.Remove(path);
            cleared.Add(diagnostic);
        }
    }

    /// <summary>
    /// An oversized manifest becomes an Invalid result tagged "maxBytes" instead of a fault; other
    /// read errors propagate to the caller's fault handler.
    /// </summary>
    private async Task<ManifestReadResult> ReadManifestAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var content = await _fs.ReadAllBytesAsync(path, OutboundManifestReader.MaxManifestBytes, cancellationToken).ConfigureAwait(false);
            return OutboundManifestReader.Read(content);
        }
        catch (FileTooLargeException)
        {
            return new(ManifestReadOutcome.Invalid, null, "maxBytes", null);
        }
    }

    private bool SafeExists(string path)
    {
        try
        {
            return _fs.FileExists(path);
        }
        catch (Exception exception) when (FileFaultClassifier.TryClassify(exception, out _))
        {
            return false;
        }
    }

    /// <summary>
    /// Stores now on first sight and returns the stored time afterwards.
    /// </summary>
    private DateTimeOffset FirstSeen(string path, DateTimeOffset now)
    {
        if (!_firstSeen.TryGetValue(path, out var seen))
        {
            seen = now;
            _firstSeen[path] = seen;
        }

        return seen;
    }

    /// <summary>
    /// Emits a diagnostic only the first time its (path, code) pair is seen.
    /// </summary>
    private void Report(string path, FileDiagnostic diagnostic, List<FileDiagnostic> diagnostics)
    {
        if (_reported.Add((path, diagnostic.Code)))
        {
            diagnostics.Add(diagnostic);
        }
    }

    /// <summary>
    /// Drops per-path state for paths not listed this scan. Claims and legacy findings are kept
    /// here because they have their own expiry and clearing.
    /// </summary>
    private void Prune(HashSet<string> seen)
    {
        foreach (var gone in _firstSeen.Keys.Where(p => !seen.Contains(p)).ToList())
        {
            _firstSeen.Remove(gone);
        }

        _reported.RemoveWhere(r => !seen.Contains(r.Path));

        foreach (var gone in _deferred.Keys.Where(p => !seen.Contains(p)).ToList())
        {
            _deferred.Remove(gone);
        }

        foreach (var gone in _stability.Keys.Where(p => !seen.Contains(p)).ToList())
        {
            _stability.Remove(gone);
        }

        foreach (var gone in _issueYears.Keys.Where(p => !seen.Contains(p)).ToList())
        {
            _issueYears.Remove(gone);
        }
    }

    /// <summary>
    /// Stability state of one lone XML: the length and write time last observed, when the unchanged
    /// run began, how many scans saw it, and the cached well-formedness and issue year.
    /// </summary>
    private sealed record Observation(
        long Length,
        DateTimeOffset WrittenUtc,
        DateTimeOffset SinceUtc,
        int Scans,
        bool? WellFormed,
        int? IssueYear);
}
