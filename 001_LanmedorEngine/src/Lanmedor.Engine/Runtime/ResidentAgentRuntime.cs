using Microsoft.Extensions.Logging;
using Lanmedor.Api;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Engine.Monitoring.Lanes;
using Lanmedor.FileContract;
using Lanmedor.Ipc;
using Lanmedor.Queue;
using Lanmedor.Queue.Migrations;
using Lanmedor.Settings;
using Lanmedor.Update.Abstractions;

namespace Lanmedor.Engine;

/// <summary>
/// The assembled engine. <see cref="StartAsync"/> lays out the data root, opens the queue and the lane store,
/// loads the settings (an invalid file degrades the engine, it does not stop it), starts the IPC pipe with every
/// handler, and, once the settings name a root, the <see cref="WorkerSet"/>. A confirmed settings change rebinds the
/// key custody to the server, replaces keys in the engines, re-routes the inbound engine and rebuilds the workers
/// when their inputs moved. A refusal completes <see cref="ExitRequested"/> with its exit code.
/// </summary>
/// <remarks>
/// The Windows facilities (drive probe, folder ACLs, file owners, local accounts, machine autostart, tray launcher)
/// are optional: without them the checks that read them report nothing, and the pipe answers the access
/// administration with its neutral refusal.
/// </remarks>
public sealed partial class ResidentAgentRuntime
{
    /// <summary>The queue database refused to open: its schema is newer than this build (§12.9).</summary>
    public const int QueueRefusedExitCode = 73944;

    /// <summary>The root lease this engine held was taken over by another installation (§14.3.1).</summary>
    public const int LeaseLostExitCode = 75301;

    /// <summary>The watchdog spent its restarts on a worker.</summary>
    public const int WatchdogExitCode = 1;

    private readonly ResidentAgentOptions _options;
    private readonly DataRootLayout _data;
    private readonly TimeProvider _time;
    private readonly IRpFileSystem _fs;
    private readonly ICrashPoints _crash;
    private readonly IVolumeInfo _volumes;
    private readonly IPipeSecurityFactory _pipeSecurity;
    private readonly ICallerIdentityProvider _callerIdentity;
    private readonly IHostSessionModel _hostSession;
    private readonly IUpdateSignatureVerifier _updateVerifier;
    private readonly IInstallerLauncher _installerLauncher;
    private readonly IInstallerVersionReader _installerVersionReader;
    private readonly EngineNotifier _notifier;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ISecretStore _secrets;
    private readonly IRootDriveProbe? _rootDrives;
    private readonly IFolderAclReader? _folderAcl;
    private readonly IFolderAclWriter? _folderAclWriter;
    private readonly IFileOwnerReader? _fileOwners;
    private readonly ILocalAccounts? _localAccounts;
    private readonly IMachineAutostart? _machineAutostart;
    private readonly ISessionTrayLauncher? _trayLauncher;
    private readonly ILogger<ResidentAgentRuntime> _logger;
    private readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stopping = new();
    private readonly Lock _changesGate = new();
    private Task _changes = Task.CompletedTask;
    private string? _degradedCode;
    private IReadOnlyList<SettingsError>? _settingsErrors;
    private SettingsChangeService? _settings;
    private EngineContext? _context;
    private WorkerSet? _workers;
    private IpcServer? _ipc;
    private AccessPolicyStore? _policy;
    private AuthorizationAudit? _audit;

    public ResidentAgentRuntime(
        ResidentAgentOptions options,
        TimeProvider time,
        IRpFileSystem fileSystem,
        ICrashPoints crashPoints,
        IVolumeInfo volumes,
        IPipeSecurityFactory pipeSecurity,
        ICallerIdentityProvider callerIdentity,
        IHostSessionModel hostSession,
        IUpdateSignatureVerifier updateVerifier,
        IInstallerLauncher installerLauncher,
        IInstallerVersionReader installerVersionReader,
        EngineNotifier notifier,
        ILoggerFactory loggerFactory,
        ISecretStore secrets,
        IRootDriveProbe? rootDrives = null,
        IFolderAclReader? folderAcl = null,
        IFolderAclWriter? folderAclWriter = null,
        IFileOwnerReader? fileOwners = null,
        ILocalAccounts? localAccounts = null,
        IMachineAutostart? machineAutostart = null,
        ISessionTrayLauncher? trayLauncher = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _data = new DataRootLayout(options.DataRoot);
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _fs = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _crash = crashPoints ?? throw new ArgumentNullException(nameof(crashPoints));
        _volumes = volumes ?? throw new ArgumentNullException(nameof(volumes));
        _pipeSecurity = pipeSecurity ?? throw new ArgumentNullException(nameof(pipeSecurity));
        _callerIdentity = callerIdentity ?? throw new ArgumentNullException(nameof(callerIdentity));
        _hostSession = hostSession ?? throw new ArgumentNullException(nameof(hostSession));
        _updateVerifier = updateVerifier ?? throw new ArgumentNullException(nameof(updateVerifier));
        _installerLauncher = installerLauncher ?? throw new ArgumentNullException(nameof(installerLauncher));
        _installerVersionReader = installerVersionReader ?? throw new ArgumentNullException(nameof(installerVersionReader));
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _rootDrives = rootDrives;
        _folderAcl = folderAcl;
        _folderAclWriter = folderAclWriter;
        _fileOwners = fileOwners;
        _localAccounts = localAccounts;
        _machineAutostart = machineAutostart;
        _trayLauncher = trayLauncher;
        _logger = loggerFactory.CreateLogger<ResidentAgentRuntime>();
        _degradedCode = options.StartupDegradedReasonCode;
        WorkerSecrets = new EngineSecretStore(secrets);
    }

    /// <summary>Completes with the exit code the engine asks the process to end with.</summary>
    public Task<int> ExitRequested => _exit.Task;

    /// <summary>The settings core; null before the start and while settings.json is invalid.</summary>
    public SettingsChangeService? Settings => _settingsErrors is null ? _settings : null;

    /// <summary>The workers of the current settings; null while no root is configured.</summary>
    internal WorkerSet? Workers => Volatile.Read(ref _workers);

    public CompanyLaneStore? Lanes { get; private set; }

    /// <summary>Why the engine does not serve: the queue or settings refusal, else the root lease's refusal.</summary>
    public string? DegradedReasonCode =>
        _degradedCode ?? (_settingsErrors is null ? null : EngineCodes.SettingsInvalid) ?? Workers?.Lease.RefusalCode;

    /// <summary>The errors of an invalid settings.json.</summary>
    public IReadOnlyList<SettingsError>? DegradedSettingsErrors => _settingsErrors;

    public IRpFileSystem FileSystem => _fs;

    /// <summary>The key custody bound to the current server: what the engines and checks read keys through.</summary>
    internal EngineSecretStore WorkerSecrets { get; }

    public ILogger<T> CreateLogger<T>() => _loggerFactory.CreateLogger<T>();

    public DateTimeOffset TimeNow() => _time.GetUtcNow();

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        EnsureDirectories();
        string installationId = await InstallationIdentity.LoadOrCreateAsync(_fs, _data.InstallationIdFile, cancellationToken)
            .ConfigureAwait(false);
        RpQueueDatabase queue;
        try
        {
            queue = await RpQueueDatabase.OpenAsync(_data.QueueDatabase, cancellationToken).ConfigureAwait(false);
        }
        catch (QueueSchemaNewerException exception)
        {
            _degradedCode = QueueSchemaNewerException.ReasonCode;
            LogQueueRefused(exception.FoundVersion, exception.TargetVersion);
            _exit.TrySetResult(QueueRefusedExitCode);
            return;
        }

        var lanes = new CompanyLaneStore(queue, CreateLogger<CompanyLaneStore>());
        await lanes.LoadAsync(cancellationToken).ConfigureAwait(false);
        lanes.Changed += (_, _) => _notifier.RaiseHealthChanged();
        Lanes = lanes;

        var store = new SettingsStore(_fs, _data.ConfigDirectory, new SettingsValidationOptions(_options.AllowDevHostHttp));
        RpSettingsV1 defaults = SettingsDefaults.Create(_options.DefaultServerUrl, _options.DefaultPortalUrl, _options.DefaultUpdateEnabled);
        RpSettingsV1 current;
        try
        {
            current = await store.LoadAsync(cancellationToken).ConfigureAwait(false) ?? defaults;
        }
        catch (SettingsInvalidException exception)
        {
            // The pipe still serves: the state shows the errors, and a confirmed change writes a valid file.
            _settingsErrors = exception.Errors;
            current = defaults;
            LogSettingsInvalid(exception.Errors.Count);
        }

        WorkerSecrets.Rebind(current.Server.BaseUrl);
        var changeLog = new ChangeLog(_fs, _data.ChangeLogDirectory);
        var handlers = new EngineIpcHandlers(this);
        var settings = new SettingsChangeService(current, store, changeLog, _secrets, _time, handlers.ExecuteBreakerResetAsync, _rootDrives);
        settings.Applied += (_, e) => Enqueue(ct => OnAppliedAsync(e, ct));
        settings.RoutingChanged += (_, e) => Enqueue(async ct =>
        {
            if (Workers is { } workers)
                await workers.Inbound.ApplyRoutingChangeAsync(e.RoutingTable, ct).ConfigureAwait(false);
        });
        _settings = settings;

        _policy = new AccessPolicyStore(_fs, _data.ConfigDirectory, _time);
        _audit = new AuthorizationAudit(_fs, PhysicalAppendOnlyFile.Instance, _data.AuthorizationAuditDirectory, _time);
        var access = new IpcAccessControl(new AccessPolicyAuthorization(_policy, _hostSession), _audit, _time);
        _context = new EngineContext
        {
            Options = _options,
            Data = _data,
            Time = _time,
            FileSystem = _fs,
            Secrets = WorkerSecrets,
            Notifier = _notifier,
            Crash = _crash,
            Volumes = _volumes,
            InstallationId = installationId,
            RootDrives = _rootDrives,
            FolderAcl = _folderAcl,
            OutboundOwnerCheck = _fileOwners is null ? null : new AccessPolicyOutboundOwnerCheck(_policy, _fileOwners),
            UpdateVerifier = _updateVerifier,
            InstallerLauncher = _installerLauncher,
            InstallerVersionReader = _installerVersionReader,
            TrayRelaunch = new UpdateTrayRelaunch(_fs, _data.UpdateTraySessionsFile, _time, CreateLogger<UpdateTrayRelaunch>()),
            SubscribedTrays = access.SubscribedTrays,
            LoggerFactory = _loggerFactory,
            Queue = queue,
            Lanes = lanes,
            Settings = settings,
            ChangeLog = changeLog,
            Zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Bratislava"),
            ServiceState = () => DegradedReasonCode is null ? ServiceState.Running : ServiceState.Degraded,
            HealthReasonCode = () => DegradedReasonCode ?? _notifier.LastAlertCode,
            HealthWriteGate = new SemaphoreSlim(1, 1),
            RequestExit = code => _exit.TrySetResult(code),
        };

        // Access administration needs the account, ACL and autostart facilities; without them the pipe refuses it.
        IAccessAdministration? administration =
            _localAccounts is null || _folderAclWriter is null || _machineAutostart is null
                ? null
                : new EngineAccessAdministration(
                    new AccessChangeService(settings, _policy, _localAccounts, _fs, _hostSession.IsMultiSession),
                    settings, _fs, _folderAcl, _folderAclWriter, _rootDrives, _machineAutostart, () => Workers,
                    _hostSession.IsMultiSession, [_data.Root]);
        _ipc = new IpcServer(_pipeSecurity, _callerIdentity, new SettingsIpcHandler(settings, changeLog, _fs, _time),
            handlers, handlers, handlers, handlers, _notifier, handlers, access, _options.PipeName, _options.MachineName,
            128, _time, CreateLogger<IpcServer>(), administration);
        _ipc.Start();

        if (_trayLauncher is not null)
            await _context.TrayRelaunch.RelaunchAsync(_trayLauncher, cancellationToken).ConfigureAwait(false);
        if (Settings?.Current is { Root: not null } served)
            await StartWorkersAsync(served, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Stops the pipe, the pending settings work and every worker (each within the stop timeout), then flushes the lanes.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _stopping.CancelAsync().ConfigureAwait(false);
        if (_ipc is not null)
            await _ipc.DisposeAsync().ConfigureAwait(false);
        Task changes;
        lock (_changesGate)
            changes = _changes;
        await changes.ConfigureAwait(false);
        await StopWorkersAsync().ConfigureAwait(false);
        if (Lanes is not null)
            await Lanes.DisposeAsync().ConfigureAwait(false);
        _settings?.Dispose();
        _policy?.Dispose();
        _audit?.Dispose();
    }

    /// <summary>Runs <paramref name="body"/> against the workers' client, or a client for the configured server; null when there is none.</summary>
    public async Task<T?> WithApiAsync<T>(Func<RpApiClient, Task<T>> body, CancellationToken cancellationToken) where T : class
    {
        ArgumentNullException.ThrowIfNull(body);
        cancellationToken.ThrowIfCancellationRequested();
        if (Workers is { } workers)
            return await body(workers.Api).ConfigureAwait(false);
        if (_context is null || !Uri.TryCreate(Settings?.Current.Server.BaseUrl, UriKind.Absolute, out Uri? server)
            || !(server.Scheme == Uri.UriSchemeHttps || (_options.AllowDevHostHttp && server.Scheme == Uri.UriSchemeHttp)))
            return null;
        using var api = new RpApiClient(new RpApiOptions { BaseUrl = server }, _context.ApiRate, _time);
        return await body(api).ConfigureAwait(false);
    }

    /// <summary>The self-check run again; null before the workers exist.</summary>
    public async Task<HealthSelfCheckV1?> RerunSelfCheckAsync(CancellationToken cancellationToken)
        => Workers is { } workers ? await workers.RerunSelfCheckAsync(cancellationToken).ConfigureAwait(false) : null;

    private async Task OnAppliedAsync(SettingsAppliedEventArgs e, CancellationToken cancellationToken)
    {
        WorkerSecrets.Rebind(e.Current.Server.BaseUrl);
        EnsureDirectories();
        bool repaired = _settingsErrors is not null;
        _settingsErrors = null;
        WorkerSet? workers = Workers;
        if (repaired || workers is null || MovesWorkers(e.Previous, e.Current))
        {
            await StopWorkersAsync().ConfigureAwait(false);
            if (e.Current.Root is not null)
                await StartWorkersAsync(e.Current, cancellationToken).ConfigureAwait(false);
            return;
        }

        foreach (string companyId in e.KeyReplacedFor)
        {
            await workers.Outbound.OnKeyReplacedAsync(companyId, cancellationToken).ConfigureAwait(false);
            workers.Inbound.ResumeCompany(companyId);
        }
    }

    /// <summary>Whether the change moves anything the workers were built from (a key or routing change alone does not).</summary>
    private static bool MovesWorkers(RpSettingsV1 previous, RpSettingsV1 current)
        => !SettingsJson.Serialize(previous with { SettingsVersion = 0, Routing = [] })
            .AsSpan().SequenceEqual(SettingsJson.Serialize(current with { SettingsVersion = 0, Routing = [] }));

    private async Task StartWorkersAsync(RpSettingsV1 settings, CancellationToken cancellationToken)
    {
        WorkerSet? workers = null;
        try
        {
            workers = new WorkerSet(_context!, settings);
            Volatile.Write(ref _workers, workers);
            await workers.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException
                                              or UnauthorizedAccessException)
        {
            LogWorkersNotStarted(exception.GetType().Name);
            Volatile.Write(ref _workers, null);
            if (workers is not null)
                await workers.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task StopWorkersAsync()
    {
        if (Interlocked.Exchange(ref _workers, null) is { } workers)
            await workers.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Settings work runs one step at a time, in the order the changes were applied.</summary>
    private void Enqueue(Func<CancellationToken, Task> step)
    {
        lock (_changesGate)
        {
            _changes = _changes.ContinueWith(async _ =>
            {
                try
                {
                    await step(_stopping.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException || !_stopping.IsCancellationRequested)
                {
                    LogSettingsWorkFailed(exception.GetType().Name);
                }
                catch (OperationCanceledException)
                {
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    private void EnsureDirectories()
    {
        foreach (string directory in _data.EngineDirectories)
            _fs.CreateDirectory(directory);
    }

    [LoggerMessage(EventId = 13701, Level = LogLevel.Critical,
        Message = "queue.db is at schema version {Found}, newer than this build's {Target}; the engine refuses to start")]
    private partial void LogQueueRefused(int found, int target);

    [LoggerMessage(EventId = 13702, Level = LogLevel.Error,
        Message = "settings.json is invalid ({Count} error(s)); the engine serves the pipe degraded")]
    private partial void LogSettingsInvalid(int count);

    [LoggerMessage(EventId = 13703, Level = LogLevel.Error,
        Message = "The workers did not start ({ExceptionType}); the engine serves the pipe without them")]
    private partial void LogWorkersNotStarted(string exceptionType);

    [LoggerMessage(EventId = 13704, Level = LogLevel.Error, Message = "A settings change was not carried out ({ExceptionType})")]
    private partial void LogSettingsWorkFailed(string exceptionType);
}
