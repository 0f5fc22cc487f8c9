using System.Buffers;
using System.Globalization;

namespace Lanmedor.Ipc;

/// <summary>
/// The company-scoped authorization audit (ADR-0022 §6): one append-only JSONL file per UTC day under an
/// admin-ACL'd directory, retaining the current month plus twelve. Allowed calls are written one entry per
/// call (a grant authorizes a real side effect and needs traceability); refusals are coalesced per
/// caller+call-kind+code into a window carrying a suppressed count, so the logged event cannot become
/// the disk-exhaustion vector, and once the day's file reaches 4 MiB a refusal entry is counted and dropped.
/// A refusal that cannot be written (full volume, unwritable directory) is reported as a decline, never thrown.
/// Prune runs on the first write of each UTC day, never per call.
/// </summary>
public sealed class AuthorizationAudit : IDisposable
{
    /// <summary>
    /// The default coalescing window (ADR-0022 §6): refusals by the same account from the same session to the
    /// same call kind for the same error, coalesced per window.
    /// </summary>
    public static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(60);
    /// <summary>Per-day file ceiling in bytes; past it refusals are counted as dropped.</summary>
    public const long RefusalBudgetBytes = 4 * 1024 * 1024;
    /// <summary>Maximum live coalescing windows; past it new refusal keys drop their session and company components.</summary>
    public const int MaxCoalesceWindows = 1024;
    /// <summary>Months of files retained: the current month plus twelve.</summary>
    public const int RetentionMonths = 13;

    /// <summary>The largest page size a read honors.</summary>
    public const int MaxPageSize = 200;

    /// <summary>The most bytes read from one day file.</summary>
    public const long MaxReadBytes = 16 * 1024 * 1024;

    /// <summary>The audit outcome recorded for an allowed call.</summary>
    public const string Allow = "allow";

    /// <summary>The audit outcome recorded for a refused call.</summary>
    public const string Refuse = "refuse";

    private const string Extension = ".jsonl";

    private readonly Lanmedor.Core.IRpFileSystem _fileSystem;
    private readonly IAppendOnlyFile _append;
    private readonly string _directory;
    private readonly TimeProvider _time;
    /// <summary>
    /// One gate serializes every write and all window and seen-set state. Reads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<(string Sid, int? Session, string Message, string Rule, string Code, string? CompanyId), Window> _windows = new();
    private readonly HashSet<(string Sid, string Message, string Day)> _dailyAllowed = [];
    /// <summary>
    /// This holds the day file name of the last write, not a date.
    /// </summary>
    private string? _prunedFor;

    /// <param name="fileSystem">The host file-system facade.</param>
    /// <param name="append">The durable append seam.</param>
    /// <param name="directory">The admin-ACL'd audit directory.</param>
    /// <param name="time">The clock used for the UTC day boundary, coalescing windows, and retention.</param>
    public AuthorizationAudit(Lanmedor.Core.IRpFileSystem fileSystem, IAppendOnlyFile append, string directory, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(append);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(time);
        _fileSystem = fileSystem;
        _append = append;
        _directory = directory;
        _time = time;
    }

    /// <summary>The directory holding the per-day files.</summary>
    public string DirectoryPath => _directory;

    /// <summary>Refusals counted but not persisted (budget full) since the current day's file was first written.</summary>
    public long DroppedRefusals { get; private set; }

    /// <summary>The day file name (<c>yyyy-MM-dd.jsonl</c>) for a UTC instant.</summary>
    public static string FileNameFor(DateTimeOffset utc) =>
        utc.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + Extension;

    /// <summary>
    /// The <c>companyId</c> value an entry records for what the client supplied (ADR-0022 §6):
    /// null (none — internal only) → null; 1 to 64 characters without control characters → itself; anything
    /// else (empty, over-long, control characters) → the constant sentinel <c>"(invalid)"</c>, so
    /// attacker bytes never reach the file. Decided solely by this component, never by a CLI claim.
    /// </summary>
    public static string? SafeCompanyId(string? companyId) =>
        companyId is null ? null
        : companyId.Length is >= 1 and <= 64 && !companyId.Any(char.IsControl) ? companyId
        : "(invalid)";

    /// <summary>Records one allowed call.</summary>
    /// <param name="caller">The caller, or null for an anonymous allow (the DACL-exposed idempotent prerequisite reads).</param>
    /// <param name="message">The canonical message name.</param>
    /// <param name="rule">The rule that allowed the call.</param>
    /// <param name="companyId">The company claim recorded (sentinel-normalized before persistence).</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task RecordAllowedAsync(CallerPrincipal? caller, string message, IpcAccessRule rule, string? companyId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Allowed writes call WriteLockedAsync directly, so I/O failures reach the caller;
            // only refusal paths turn them into a false result.
            await WriteLockedAsync(Entry(caller, message, rule.ToString(), companyId, Allow, null, 1), refusal: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records an allowed call once per caller + call kind + UTC day (spec §6.6): the idempotent prerequisite
    /// reads (<c>AccountLayout.Resolve</c>, <c>WorkflowCatalog.List</c>) are DACL-exposed to the console
    /// itself, so — unlike a mutating grant — recording every one is what invites a coalescable flood; the
    /// first allow per day per principal still proves presence. The seen-set is bounded; clearing it over cap
    /// only re-opens that day's prerequisite reads. No coalesce counter for allows, no window retained.
    /// </summary>
    /// <param name="caller">The caller, or null for an anonymous allow (the DACL-exposed <c>AccountLayout.Resolve</c>).</param>
    /// <param name="message">The canonical message name.</param>
    /// <param name="rule">The rule that allowed the call.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task RecordAllowedOncePerDayAsync(
        CallerPrincipal? caller,
        string message,
        IpcAccessRule rule,
        CancellationToken cancellationToken)
    {
        // Null caller → the sentinel sid of the anonymous-allowed read. Real caller identities are SIDs
        // (S-…), so the sentinel cannot collide with one.
        var key = (caller?.UserSid ?? "anonymous", message, FileNameFor(_time.GetUtcNow()));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_dailyAllowed.Contains(key))
            {
                return;
            }

            // The key is added only after the write succeeds, so a write that throws is retried on
            // the next call. The day in the key makes a new UTC day write again without any
            // clearing.
            await WriteLockedAsync(Entry(caller, message, rule.ToString(), companyId: null, Allow, null, 1), refusal: false, cancellationToken).ConfigureAwait(false);
            if (_dailyAllowed.Count >= MaxCoalesceWindows)
            {
                _dailyAllowed.Clear();
            }

            _dailyAllowed.Add(key);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads one page of the audit, newest first. <paramref name="before"/> is a UTC time cursor — entries
    /// strictly older than it qualify; the returned cursor is non-null exactly when more entries qualify for
    /// the same filters. Entries sharing the last kept timestamp stay on the same page, so a page may exceed
    /// the page size. A torn or unparsable line is skipped, and so is an unreadable day file. A page size
    /// outside (0, <see cref="MaxPageSize"/>] falls back to the default.
    /// </summary>
    /// <param name="before">The exclusive upper time bound, or null for the newest page.</param>
    /// <param name="pageSize">The page size; anything outside (0, <see cref="MaxPageSize"/>] falls back to the default.</param>
    /// <param name="day">An exact <c>yyyy-MM-dd</c> day filter.</param>
    /// <param name="userSid">A SID filter for the recorded user.</param>
    /// <param name="outcome">An allow|refuse filter.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task<(IReadOnlyList<AuthorizationAuditEntry> Entries, DateTimeOffset? Next)> ReadPageAsync(
        DateTimeOffset? before,
        int pageSize,
        string? day,
        string? userSid,
        string? outcome,
        CancellationToken cancellationToken)
    {
        // Out-of-range sizes, including zero and negatives, use 50.
        var pageSizeCeiling = pageSize is > 0 and <= MaxPageSize ? pageSize : 50;
        if (!_fileSystem.DirectoryExists(_directory))
        {
            return (Array.Empty<AuthorizationAuditEntry>(), null);
        }

        var matches = new List<AuthorizationAuditEntry>(pageSizeCeiling);
        // Only names of the form yyyy-MM-dd.jsonl qualify, 10 + 6 characters. Ordinal descending
        // order on that form puts the newest day first.
        foreach (var name in _fileSystem.ListFiles(_directory).Select(Path.GetFileName).OfType<string>()
                     .Where(n => n.Length == 10 + Extension.Length && n.EndsWith(Extension, StringComparison.Ordinal))
                     .Where(n => day is null || string.Equals(n[..10], day, StringComparison.Ordinal))
                     .OrderDescending(StringComparer.Ordinal))
        {
            byte[] bytes;
            try
            {
                bytes = await _fileSystem.ReadAllBytesSharedAsync(
                    Path.Join(_directory, name),
                    MaxReadBytes,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable day file must not blank the listing.
                continue;
            }

            // Appends are chronological, so walking lines from the end yields newest first. A
            // trailing line with no newline fails to parse and is skipped.
            var lines = System.Text.Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            for (var i = lines.Length - 1; i >= 0; i--)
            {
                AuthorizationAuditEntry? entry;
                try
                {
                    entry = System.Text.Json.JsonSerializer.Deserialize(lines[i], AuthorizationAuditJsonContext.Default.AuthorizationAuditEntry);
                }
                catch (System.Text.Json.JsonException)
                {
                    continue; // torn or hostile line — skip, never throw across IPC
                }

                if (entry is null || before is not null && entry.Utc >= before.Value)
                {
                    continue;
                }

                if (userSid is not null && !string.Equals(entry.UserSid, userSid, StringComparison.Ordinal))
                {
                    continue;
                }

                if (outcome is not null && !string.Equals(entry.Outcome, outcome, StringComparison.Ordinal))
                {
                    continue;
                }

                if (matches.Count >= pageSizeCeiling)
                {
                    // A further qualifying entry at another timestamp proves another page exists. Entries
                    // sharing the last kept timestamp stay on this page: the exclusive cursor would skip them.
                    if (matches[^1].Utc != entry.Utc)
                    {
                        // The cursor is the last kept timestamp. Because the cursor is exclusive
                        // and every entry at that time was kept, the next page starts strictly
                        // older with nothing skipped.
                        return ([.. matches], matches[^1].Utc);
                    }
                }

                matches.Add(entry);
            }
        }

        // The scan is exhausted, so there is no cursor even when the page is exactly full.
        return ([.. matches], null);
    }

    /// <summary>
    /// Records one refused call, coalesced per caller+call-kind+code per <see cref="CoalesceWindow"/>.
    /// </summary>
    /// <param name="caller">The caller, or null when the connection never established one.</param>
    /// <param name="message">The canonical message name.</param>
    /// <param name="rule">The rule that refused the call.</param>
    /// <param name="code">The refusal code.</param>
    /// <param name="companyId">The attempted CLI claim (sentinel-normalized before persistence).</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>True when the entry was written; false when it was coalesced, dropped over budget, or the write failed.</returns>
    public async Task<bool> RecordRefusalAsync(CallerPrincipal? caller, string message, string rule, string code, string? companyId, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        // Normalizing before keying means every malformed claim shares the single "(invalid)" key
        // component.
        var safeCompany = SafeCompanyId(companyId);
        (string Sid, int? Session, string Message, string Rule, string Code, string? CompanyId) key =
            (caller?.UserSid ?? "anonymous", caller?.SessionId, message, rule, code, safeCompany);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cardinality cap (§6.6): past 1024 live windows, key refusals WITHOUT the session and claim
            // components — the company dimension is unbounded attacker state.
            if (!_windows.ContainsKey(key) && _windows.Count >= MaxCoalesceWindows)
            {
                // Once capped, unrelated sessions and claims share one window. The entry written
                // below uses this stripped key, so it records no company id.
                key = key with { Session = null, CompanyId = null };
            }

            // A repeat inside the window only increments a counter and does no I/O.
            if (_windows.TryGetValue(key, out var window) && now - window.StartedAt < CoalesceWindow)
            {
                window.Suppressed++;
                return false;
            }

            // The new entry also carries the refusals suppressed in this key's expired window. For
            // example, refusals at 0s, 10s and 30s write one entry at 0s with two suppressed, and
            // a refusal at 65s then writes count 3.
            var count = 1 + (window?.Suppressed ?? 0);
            // Removing this key before the expired-window flush keeps its suppressed count from
            // being written twice, once as a summary entry and again folded into the count below.
            _windows.Remove(key);
            await FlushExpiredLockedAsync(now, cancellationToken).ConfigureAwait(false);
            _windows[key] = new Window(now, caller?.AccountName);

            // Re-normalizing key.CompanyId in Entry leaves it unchanged, since "(invalid)" is
            // itself a valid 9-character value.
            return await TryWriteLockedAsync(Entry(caller, message, rule, key.CompanyId, Refuse, code, count), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes a summary entry for every open window with suppressed refusals and clears their counts. Called on
    /// service stop so a suppressed count survives a clean shutdown; lazy expiry on the next refusal covers the
    /// in-flight case.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Counts are zeroed but the windows stay open, so a later expiry or refusal does not
            // report these refusals again.
            foreach (var (key, window) in _windows.Where(w => w.Value.Suppressed > 0).ToList())
            {
                var count = window.Suppressed;
                window.Suppressed = 0;
                await TryWriteLockedAsync(SuppressedEntry(key, window, count), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    // Flushes every window whose coalescing window has elapsed, then drops them.
    private async Task FlushExpiredLockedAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The matches are copied to a list because windows are removed while iterating.
        foreach (var (key, window) in _windows.Where(w => now - w.Value.StartedAt >= CoalesceWindow).ToList())
        {
            _windows.Remove(key);
            if (window.Suppressed > 0)
            {
                // Write failures are ignored here, so that window's suppressed count is lost.
                await TryWriteLockedAsync(SuppressedEntry(key, window, window.Suppressed), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The timestamp is the flush time, not the window's start, so the entry lands in the day file
    /// of the flush.
    /// </summary>
    private AuthorizationAuditEntry SuppressedEntry((string Sid, int? Session, string Message, string Rule, string Code, string? CompanyId) key, Window window, int count) =>
        new()
        {
            Utc = _time.GetUtcNow(),
            UserSid = key.Sid,
            Account = window.Account,
            SessionId = key.Session,
            Message = key.Message,
            CompanyId = key.CompanyId,
            Outcome = Refuse,
            Rule = key.Rule,
            Code = key.Code,
            Count = count
        };

    /// <summary>
    /// The "anonymous" sentinel matches the one used in the coalescing and daily keys.
    /// </summary>
    private AuthorizationAuditEntry Entry(CallerPrincipal? caller, string message, string rule, string? companyId, string outcome, string? code, int count) =>
        new()
        {
            Utc = _time.GetUtcNow(),
            UserSid = caller?.UserSid ?? "anonymous",
            Account = caller?.AccountName,
            SessionId = caller?.SessionId,
            Message = message,
            CompanyId = SafeCompanyId(companyId),
            Outcome = outcome,
            Rule = rule,
            Code = code,
            Count = count
        };

    private async Task<bool> TryWriteLockedAsync(AuthorizationAuditEntry entry, CancellationToken cancellationToken)
    {
        try
        {
            return await WriteLockedAsync(entry, refusal: true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Full volume / unwritable directory: report a decline rather than throw.
            return false;
        }
    }

    private async Task<bool> WriteLockedAsync(AuthorizationAuditEntry entry, bool refusal, CancellationToken cancellationToken)
    {
        _fileSystem.CreateDirectory(_directory);
        var fileName = FileNameFor(entry.Utc);
        var path = Path.Join(_directory, fileName);
        // Only refusals are budgeted; allows always append. The check uses the size before this
        // line is added, so the file can end up one line past the ceiling.
        if (refusal && _fileSystem.FileExists(path) && _fileSystem.GetFileLength(path) >= RefusalBudgetBytes)
        {
            // The full count of a coalesced or summary entry is added, not just one.
            DroppedRefusals += entry.Count;
            return false;
        }

        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(entry, AuthorizationAuditJsonContext.Default.AuthorizationAuditEntry);
        // The JSON and its newline go out in one append. The serializer escapes newlines inside
        // strings, so '\n' only ever ends an entry.
        var line = new byte[bytes.Length + 1];
        bytes.CopyTo(line, 0);
        line[^1] = (byte)'\n';
        await _append.AppendDurableAsync(path, line, cancellationToken).ConfigureAwait(false);

        // This runs after the first append under a new file name, including the first write after
        // start-up. That is when the dropped-refusal count resets and pruning runs. A refusal
        // dropped over budget never reaches here.
        if (!string.Equals(_prunedFor, fileName, StringComparison.Ordinal))
        {
            _prunedFor = fileName;
            DroppedRefusals = 0;
            Prune(entry.Utc);
        }

        return true;
    }

    /// <summary>
    /// Removes day files older than the current month of <paramref name="nowUtc"/> and the twelve months before it
    /// (<see cref="RetentionMonths"/> months in all). Returns the count removed. Idempotent; a missing directory
    /// removes nothing.
    /// </summary>
    /// <param name="nowUtc">The current time (provider seam for tests).</param>
    public int Prune(DateTimeOffset nowUtc)
    {
        if (!_fileSystem.DirectoryExists(_directory))
        {
            return 0;
        }

        var now = nowUtc.UtcDateTime;
        // Months are counted as year*12 + month-1. With a current index of 100 the cutoff is 88: a
        // file in month 87 is deleted and month 88 is kept. Retention is whole months, not days.
        var cutoffMonths = now.Year * 12 + now.Month - 1 - (RetentionMonths - 1);
        var removed = 0;
        foreach (var path in _fileSystem.ListFiles(_directory))
        {
            var name = Path.GetFileName(path);
            // Files not named as a day file are left untouched.
            if (name.Length != 10 + Extension.Length || !name.EndsWith(Extension, StringComparison.Ordinal)
                || !DateTime.TryParseExact(name[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                continue;
            }

            if (day.Year * 12 + day.Month - 1 < cutoffMonths)
            {
                _fileSystem.DeleteFile(path);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>Releases the write gate.</summary>
    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// This is a class, not a struct, so the instance from TryGetValue is the stored one and
    /// Suppressed++ updates the live window.
    /// </summary>
    private sealed class Window
    {
        public Window(DateTimeOffset startedAt, string? account)
        {
            StartedAt = startedAt;
            Account = account;
        }

        public DateTimeOffset StartedAt { get; }

        public string? Account { get; }

        public int Suppressed { get; set; }
    }
}
