using System.Globalization;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;

namespace Lanmedor.Settings;

/// <summary>
/// Durable, atomically replaced monthly journals ADR-0170. Files are UTC named
/// <c>YYYY-MM.jsonl</c>; retention is the current plus twelve prior months.
/// </summary>
public sealed class ChangeLog
{
    public const int RetentionMonths = 13;
    public const long MaxFileBytes = 32 * 1024 * 1024;
    private const string Extension = ".jsonl";
    private readonly IRpFileSystem _fileSystem;
    private readonly string _directory;

    public ChangeLog(IRpFileSystem fileSystem, string directory)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrEmpty(directory);
        _fileSystem = fileSystem;
        _directory = directory;
    }

    public string DirectoryPath => _directory;

    public static string FileNameFor(DateTimeOffset utc)
        => utc.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture) + Extension;

    /// <summary>Replaces only the journal for the entries present.</summary>
    public async Task AppendAsync(
        IReadOnlyList<ChangeLogEntryV1> entries,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
        {
            return;
        }
        _fileSystem.CreateDirectory(_directory);
        foreach (var month in entries.GroupBy(static e => FileNameFor(e.Utc), StringComparer.Ordinal))
        {
            var path = Path.Join(_directory, month.Key);
            var existing = _fileSystem.FileExists(path)
                ? await _fileSystem.ReadAllBytesAsync(path, MaxFileBytes, cancellationToken).ConfigureAwait(false)
                : [];
            using var buffer = new MemoryStream();
            buffer.Write(existing);
            foreach (var entry in month)
            {
                buffer.Write(SettingsJson.SerializeLine(entry));
            }
            // The fixed sibling name cannot clash with the room files' owned-temp pattern.
            // A crash leaves an ordinary unrecognized file to leave/purge, not spurious recovery.
            // Store-and-forward exception: a GLOBAL append journal, not a per-target retained revision.
            var temp = path + ".tmp";
            await _fileSystem.WriteDurableAsync(temp, buffer.ToArray(), cancellationToken)
                .ConfigureAwait(false);
            _fileSystem.Move(temp, path, overwrite: true);
        }
        Prune(entries.Max(static e => e.Utc));
    }

    /// <summary>Deletes whole months older than 13 months and returns how many were removed.</summary>
    public int Prune(DateTimeOffset nowUtc)
    {
        if (!_fileSystem.DirectoryExists(_directory))
        {
            return 0;
        }
        var now = nowUtc.UtcDateTime;
        var cutoff = MonthIndex(now.Year, now.Month) - (RetentionMonths - 1);
        var removed = 0;
        foreach (var path in _fileSystem.ListFiles(_directory))
        {
            if (TryParseMonth(Path.GetFileName(path), out var month) && month < cutoff)
            {
                _fileSystem.DeleteFile(path);
                removed++;
            }
        }
        return removed;
    }

    private static int MonthIndex(int year, int month) => checked(year * 12 + month - 1);

    private static bool TryParseMonth(string fileName, out int index)
    {
        index = 0;
        if (fileName.Length != 7 + Extension.Length
            || !fileName.EndsWith(Extension, StringComparison.Ordinal)
            || !DateTime.TryParseExact(
                fileName[..7],
                "yyyy-MM",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            return false;
        }
        index = MonthIndex(parsed.Year, parsed.Month);
        return true;
    }
}

/// <summary>Visibility helpers for server/installation and per-company journals.</summary>
public static class ChangeLogScope
{
    public static IReadOnlySet<string> InstallationCategories { get; } =
        new HashSet<string>(
        [
            "root", "server", "scan", "retry", "sse", "disk", "update",
            "inbound", "access", "rights", "lease", "autostart",
        ], StringComparer.Ordinal);

    /// <summary>A manager sees installation rows and every company they may manage.</summary>
    public static bool IsVisible(ChangeLogEntryV1 entry, Func<string, bool> viewsCompany)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(viewsCompany);
        return entry.CompanyId is null
            ? InstallationCategories.Contains(entry.Category)
            : viewsCompany(entry.CompanyId);
    }
}
