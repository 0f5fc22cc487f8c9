using Microsoft.Extensions.Logging;
using Lanmedor.Api;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Update;
using Lanmedor.Update.Install;
using Lanmedor.Update.Window;

namespace Lanmedor.Engine;

/// <summary>
/// The update loops of one worker set: the check stages a verified release, the install poll hands a staged one
/// to the installer inside the update window (recording the open trays first), and the tray's postpone defers it.
/// The state is kept in <see cref="UpdateStateStore"/> and saved after every change.
/// </summary>
internal sealed partial class UpdateWorker
{
    private readonly EngineContext _context;
    private readonly UpdateOptions _options;
    private readonly UpdateCoordinator _coordinator;
    private readonly UpdateStateStore _store;
    private readonly Func<CancellationToken, Task<ApiCaller?>> _caller;
    private readonly ILogger<UpdateWorker> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UpdateState _state = UpdateState.Empty;

    /// <param name="caller">The key the manifest is fetched with; null while no company has one.</param>
    public UpdateWorker(EngineContext context, UpdateOptions options, RpApiClient api, Func<CancellationToken, Task<ApiCaller?>> caller)
    {
        _context = context;
        _options = options;
        _caller = caller;
        _logger = context.LoggerFactory.CreateLogger<UpdateWorker>();
        _coordinator = new UpdateCoordinator(api, context.FileSystem, context.UpdateVerifier, context.InstallerLauncher,
            context.Time, options, context.InstallerVersionReader);
        _store = new UpdateStateStore(context.FileSystem, options.StagingDirectory);
    }

    /// <summary>A verified package is staged and waits for its install.</summary>
    public bool IsPending => Volatile.Read(ref _state).StagedFilePath is not null;

    /// <summary>Updates are on but nothing pins the publisher or the release key, so nothing can be trusted.</summary>
    public bool PublisherMissing => _options.Enabled && _options.TrustMode == UpdateTrustMode.None;

    public async Task LoadAsync(CancellationToken cancellationToken)
        => _state = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>One check: manifest, signature, version gate, staging.</summary>
    public async Task CheckAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled || PublisherMissing
            || await _caller(cancellationToken).ConfigureAwait(false) is not { } caller)
            return;

        UpdateCycleResult result;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            result = await _coordinator.RunCheckAsync(caller, _state, cancellationToken).ConfigureAwait(false);
            await SaveAsync(result.State, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        LogChecked(result.Outcome, result.ReasonCode ?? "-");
        if (result.Outcome is UpdateCycleOutcome.ManifestInvalid or UpdateCycleOutcome.ManifestSignatureInvalid
            or UpdateCycleOutcome.StagingFailed)
        {
            await _context.Notifier.NotifyAsync(new RpAlert(EngineCodes.UpdateRefused, AlertSeverity.Warning), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>One install poll: inside the window and past a postpone, the open trays are recorded and the installer is launched.</summary>
    public async Task InstallAsync(CancellationToken cancellationToken)
    {
        DateTimeOffset now = _context.Time.GetUtcNow();
        if (!IsPending || !UpdateWindow.IsWithin(_options.WindowStartLocal, _options.WindowEndLocal, now, _context.Zone)
            || UpdatePostponePolicy.IsCurrentlyPostponed(Volatile.Read(ref _state), _options.PostponeDuration, now))
            return;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _context.TrayRelaunch.RecordAsync(_context.SubscribedTrays(), cancellationToken).ConfigureAwait(false);
            InstallDecision decision = _coordinator.TryInstall(_state, _context.Zone);
            if (decision != InstallDecision.Installed)
                _context.TrayRelaunch.Discard();
            LogInstall(decision);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The tray's postpone of the staged package.</summary>
    public async Task<PostponeUpdateResult> PostponeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsPending)
                return new PostponeUpdateResult(false, null, EngineCodes.NothingStaged);
            (PostponeOutcome outcome, UpdateState state) = _coordinator.Postpone(_state);
            if (outcome == PostponeOutcome.LimitReached)
                return new PostponeUpdateResult(false, null, EngineCodes.PostponeLimit);
            await SaveAsync(state, cancellationToken).ConfigureAwait(false);
            return new PostponeUpdateResult(true, state.LastPostponedAtUtc + _options.PostponeDuration, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SaveAsync(UpdateState state, CancellationToken cancellationToken)
    {
        Volatile.Write(ref _state, state);
        await _store.SaveAsync(state, cancellationToken).ConfigureAwait(false);
    }

    [LoggerMessage(EventId = 13401, Level = LogLevel.Information, Message = "Update check: {Outcome} ({ReasonCode})")]
    private partial void LogChecked(UpdateCycleOutcome outcome, string reasonCode);

    [LoggerMessage(EventId = 13402, Level = LogLevel.Information, Message = "Update install poll: {Decision}")]
    private partial void LogInstall(InstallDecision decision);
}
