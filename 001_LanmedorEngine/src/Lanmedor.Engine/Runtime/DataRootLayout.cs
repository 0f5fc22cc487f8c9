namespace Lanmedor.Engine;

/// <summary>
/// The fixed subdirectory layout of the RP data root. Created here, by the engine, at startup
/// and on every settings re-read, never by the controller: a user who deletes a folder gets it
/// back on the next tick (checkpoint spec, 48-hour test).
/// </summary>
/// <remarks>
/// The layout is deliberately closed. The engine never creates arbitrary user-named folders;
/// per-company folders under <c>output</c> and <c>userFilter</c> are a controller affair and
/// arrive as <c>RootLayoutId</c>→path inputs on the preparation cycle, not as engine literals.
/// </remarks>
public sealed class DataRootLayout
{
    public DataRootLayout(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        // Checked on the caller's string: GetFullPath normalizes a relative path against the
        // current directory and silently accepts it, which is exactly what this guard forbids.
        if (!Path.IsPathFullyQualified(dataRoot))
        {
            throw new ArgumentException("The RP data root must be a fully qualified path.", nameof(dataRoot));
        }

        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
    }

    /// <summary>The <c>data_root</c> value from the RP-ID policy; fully qualified.</summary>
    public string Root { get; }

    /// <summary>Non-secret configuration and the installation identifier.</summary>
    public string ConfigDirectory => Path.Join(Root, "config");

    /// <summary>
    /// Per-folder secrets, the single legitimate disk location of company keys (checkpoint
    /// spec). Not in <see cref="EngineDirectories"/>: it is created on the first key
    /// protection, with the ACL set at that moment, and only "Clear the stored key" removes it.
    /// </summary>
    public string SecretsDirectory => Path.Join(Root, "secrets");

    /// <summary>The engine-owned directory for the outbound queue database.</summary>
    public string QueueDirectory => Path.Join(Root, "queue");

    /// <summary>The private SQLite outbound queue database.</summary>
    public string QueueDatabase => Path.Join(QueueDirectory, "queue.db");

    /// <summary>Logs written by <c>Lanmedor.Logging.Logger</c> and shipped through the log lane.</summary>
    public string LogsDirectory => Path.Join(Root, "logs");

    /// <summary>Private attribution-import change logs; never inference corpus or server response.</summary>
    public string ChangeLogDirectory => Path.Join(Root, "changelog");

    /// <summary>Append-only evidence for controlled-destructive-action authorization.</summary>
    public string AuthorizationAuditDirectory => Path.Join(Root, "authz");

    /// <summary>Downloaded update archives awaiting the tray's two-click apply.</summary>
    public string UpdateStagingDirectory => Path.Join(Root, "updates", "staging");

    /// <summary>Engine-managed fixed filename for the random installation identifier.</summary>
    public string InstallationIdFile => Path.Join(ConfigDirectory, "installation.id");

    /// <summary>The resident agent's presence registry (ADR-012) — read by the upgrader once, at the swap.</summary>
    public string UpdateTraySessionsFile => Path.Join(Root, "updates", "tray-sessions.json");

    /// <summary>
    /// The fixed engine-managed directories, checked at startup and re-checked on every settings
    /// re-read. What the engine cannot create after this, it reports; it never guesses a path.
    /// Every entry is created with an explicit <c>UnixFileMode</c>; a controller overlay below
    /// <c>config</c> never inherits the engine's private modes.
    /// </summary>
    public IReadOnlyList<string> EngineDirectories =>
    [
        ConfigDirectory,
        QueueDirectory,
        LogsDirectory,
        ChangeLogDirectory,
        AuthorizationAuditDirectory,
        UpdateStagingDirectory,
    ];
}
