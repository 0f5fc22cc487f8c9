namespace Lanmedor.FileContract;

/// <summary>
/// Raises <see cref="Changed"/> when anything under OUTBOUND is created, written, renamed or
/// deleted, so a scan can run before its interval is up. RP's own moves inside <c>.rp-work</c> do
/// not count, and a lost notification (a full buffer) counts as a change.
/// </summary>
public sealed class FileSystemChangeSource : IFileChangeSource
{
    private readonly FileSystemWatcher _watcher;
    private readonly string _workPrefix;

    public FileSystemChangeSource(FileContractLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        _workPrefix = layout.WorkDirectory + Path.DirectorySeparatorChar;
        _watcher = new FileSystemWatcher(layout.MasterDirectory(MasterFolder.Outbound))
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Created += OnChange;
        _watcher.Changed += OnChange;
        _watcher.Deleted += OnChange;
        _watcher.Renamed += OnChange;
        _watcher.Error += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _watcher.EnableRaisingEvents = true;
    }

    public event EventHandler? Changed;

    public void Dispose() => _watcher.Dispose();

    private void OnChange(object sender, FileSystemEventArgs e)
    {
        if (!e.FullPath.StartsWith(_workPrefix, StringComparison.Ordinal)
            && !string.Equals(e.FullPath, _workPrefix[..^1], StringComparison.Ordinal))
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
