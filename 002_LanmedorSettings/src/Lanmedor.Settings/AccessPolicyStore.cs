using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using System.Text.RegularExpressions;

namespace Lanmedor.Settings;

/// <summary>
/// The live reader of <c>%ProgramData%\Reports Platform\access.json</c>
/// ADR-0167. It caches by file fingerprint and rechecks every five seconds; there is
/// therefore no notification subscription to miss or throw into the caller.
/// </summary>
public sealed partial class AccessPolicyStore : IDisposable
{
    public const string FileName = "access.json";
    public const string LastGoodFileName = "access.last-good.json";
    public const long MaxFileBytes = 65_536;

    public static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(5);
    private static readonly string[] BroadSids =
    [
        "S-1-1-0",
        "S-1-2-0",
        "S-1-5-4",
        "S-1-5-7",
        "S-1-5-11",
        "S-1-5-14",
        "S-1-5-32-545",
        "S-1-5-32-555",
    ];
    private readonly IRpFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AccessPolicySnapshot _current;
    private (bool Exists, long Length, DateTimeOffset WriteTimeUtc) _fingerprint;
    private long _checkedAtTicks;
    private int _stale;

    public AccessPolicyStore(IRpFileSystem fileSystem, string configDirectory, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(configDirectory);
        ArgumentNullException.ThrowIfNull(time);
        _fileSystem = fileSystem;
        _time = time;
        FilePath = Path.Join(configDirectory, FileName);
    }

    public string FilePath { get; }
    public string LastGoodPath
        => Path.Join(Path.GetDirectoryName(FilePath) ?? string.Empty, LastGoodFileName);

    /// <summary>
    /// Invalidates the cache immediately. Client mutation services call this after
    /// receiving a committed config watcher event or a concurrent-CAS conflict; ordinary
    /// policy reads remain self-healing inside <see cref="RecheckInterval"/>.
    /// </summary>
    public void Invalidate() => Volatile.Write(ref _stale, 1);

    /// <summary>
    /// Reads the live file without collapsing presence with invalidity.
    /// </summary>
    public async Task<AccessFileRead> ReadFileAsync(CancellationToken cancellationToken)
    {
        bool exists;
        try
        {
            exists = _fileSystem.FileExists(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AccessFileRead(true, null, AccessPolicySnapshot.Invalid);
        }
        if (!exists)
        {
            return new AccessFileRead(false, null, AccessPolicySnapshot.Absent);
        }
        byte[] bytes;
        try
        {
            if (_fileSystem.IsReparsePoint(FilePath))
            {
                return new AccessFileRead(true, null, AccessPolicySnapshot.Invalid);
            }
            bytes = await _fileSystem.ReadAllBytesAsync(
                    FilePath,
                    MaxFileBytes,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AccessFileRead(true, null, AccessPolicySnapshot.Invalid);
        }
        return new AccessFileRead(true, bytes, Parse(bytes));
    }

    /// <summary>
    /// Only a changed current-presence warning is observable. A plain bad->bad reread
    /// remains a cache miss but raises no sticky event.
    /// </summary>
    public event EventHandler<AccessPolicySnapshot>? WarningChanged;

    public async ValueTask<AccessPolicySnapshot> GetAsync(CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        if (Volatile.Read(in _stale) == 0)
        {
            var checkedAtTicks = Volatile.Read(in _checkedAtTicks);
            var cached = Volatile.Read(in _current);
            if (cached is not null
                && now.UtcTicks - checkedAtTicks < RecheckInterval.Ticks)
            {
                return cached;
            }
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        AccessPolicySnapshot previous;
        AccessPolicySnapshot snapshot;
        try
        {
            previous = _current;
            Volatile.Write(ref _checkedAtTicks, 0);
            var invalidated = Interlocked.Exchange(ref _stale, 0) == 1;
            var fingerprint = Fingerprint();
            if (previous is not null && !invalidated && fingerprint == _fingerprint)
            {
                Volatile.Write(ref _checkedAtTicks, now.UtcTicks);
                return previous;
            }
            snapshot = fingerprint.Exists
                ? await ReadAsync(cancellationToken).ConfigureAwait(false)
                : AccessPolicySnapshot.Absent;
            _fingerprint = fingerprint;
            Volatile.Write(ref _current, snapshot);
            Volatile.Write(ref _checkedAtTicks, now.UtcTicks);
        }
        finally
        {
            _gate.Release();
        }
        if (!string.Equals(previous?.WarningCode, snapshot.WarningCode, StringComparison.Ordinal)
            && (previous is not null || snapshot.WarningCode is not null))
        {
            WarningChanged?.Invoke(this, snapshot);
        }
        return snapshot;
    }

    public static AccessPolicySnapshot Parse(ReadOnlySpan<byte> utf8Json)
    {
        var validation = AccessSchema.Validate(utf8Json);
        if (!validation.IsValid)
        {
            return AccessPolicySnapshot.Invalid;
        }
        RpAccessV1 document;
        try
        {
            document = AccessJson.Deserialize(utf8Json);
        }
        catch (System.Text.Json.JsonException)
        {
            // Defense in depth: the schema has just proven this parse, but the policy
            // file remains external input and must degrade to Invalid, never to a crash.
            return AccessPolicySnapshot.Invalid;
        }
        var companies = document.Companies ?? [];
        if (companies.Select(static c => c.CompanyId).Distinct(StringComparer.Ordinal).Count()
            != companies.Count)
        {
            return AccessPolicySnapshot.Invalid;
        }
        // A broad SID is not merely an empty grant: Configured-with-audience is a
        // MORE trusting mode than Degraded and tells every subscriber to stop masking.
        if ((document.AdminGroupSid is not null && IsBroadSid(document.AdminGroupSid))
            || companies.Any(c => (c.Managers ?? []).Any(IsBroadSid)
                                  || (c.Viewers ?? []).Any(IsBroadSid)))
        {
            return AccessPolicySnapshot.Invalid;
        }
        return new AccessPolicySnapshot(document, null);
    }

    public static bool IsBroadSid(string sid)
    {
        ArgumentNullException.ThrowIfNull(sid);
        return BroadSids.Contains(sid, StringComparer.Ordinal)
            // Any domain Domain Users RID. The exact domain prefix is not a constant.
            || DomainUsers().IsMatch(sid);
    }

    [GeneratedRegex(@"^S-1-5-21-[0-9]{1,10}-[0-9]{1,10}-[0-9]{1,10}-513\z", RegexOptions.CultureInvariant)]
    private static partial Regex DomainUsers();

    public void Dispose() => _gate.Dispose();

    private (bool Exists, long Length, DateTimeOffset WriteTimeUtc) Fingerprint()
    {
        try
        {
            return _fileSystem.FileExists(FilePath)
                ? (true, _fileSystem.GetFileLength(FilePath), _fileSystem.GetLastWriteTimeUtc(FilePath))
                : (false, 0, default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked/racing-but-existing file is still a FileState: two successive
            // unreadable reads must not collapse into the synthetic Absent sentinel.
            return (true, -1, default);
        }
    }

    private async Task<AccessPolicySnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            if (_fileSystem.IsReparsePoint(FilePath))
            {
                return AccessPolicySnapshot.Invalid;
            }
            bytes = await _fileSystem.ReadAllBytesAsync(
                    FilePath,
                    MaxFileBytes,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return AccessPolicySnapshot.Invalid;
        }
        return Parse(bytes);
    }
}
