using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Ipc;
using Lanmedor.Tray.NotifyArea;
using Lanmedor.Tray.Views;

namespace Lanmedor.Tray;

/// <summary>
/// The tray's composition root. It owns the service-state client, the notify icon and the flyout. It creates the main window
/// lazily, and it shuts everything down only on explicit exit (the icon's `Exit` or a relaunch request). Every failure on a
/// fire-and-forget path is reported, never swallowed.
/// </summary>
internal sealed class TrayShell
    : IShellHost, IFaultReporter, IAsyncDisposable
{
    /// <summary>The service's health snapshot.</summary>
    private static readonly string HealthPath = Path.Join(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "WELVIVEL", "ResidentAgent", "health.json");

    /// <summary>The relaunch budget marker, in the tray's own per-user store.</summary>
    private static readonly string RelaunchMarkerPath = Path.Join(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "WELVIVEL", "ResidentAgent", "Tray", "relaunch.marker");

    private readonly CancellationTokenSource _lifetime = new();
    private readonly CultureInfo _culture = UiStrings.UiCulture;

    private readonly ServiceStateSource _state;
    private readonly ShellViewModel _shell;
    private readonly NotifyIconHost _notify;
    private readonly FlyoutToggle _flyoutToggle = new(TimeProvider.System);
    private readonly TrayRelaunchGate _relaunch;

    private MainWindow? _main;
    private FlyoutWindow? _flyout;
    private int _exiting; // exit / relaunch claims exactly once (interlocked 0/1)
    /// <summary>
    /// Set once, at the first newer-service evidence; later evidence is ignored for the rest of the
    /// run.
    /// </summary>
    private int _newerServiceSeen;

    /// <summary>
    /// Builds the tray: the state source over the service pipe (with the health file when the pipe is
    /// absent), the shell with its pages, dialogs and the Windows adapters, the notify icon and the
    /// relaunch gate, and joins their events.
    /// </summary>
    public TrayShell(IPersonalSettingsStore personal)
    {
        ArgumentNullException.ThrowIfNull(personal);
        var files = new PhysicalFileSystem();
        var installation = WindowsPipeServerVerifier.ForInstalledTray();
        // The shell itself is the fault reporter for the state source.
        _state = new ServiceStateSource(new IpcServiceStateChannel(Program.ConnectAsync, files, HealthPath), this, TimeProvider.System);

        // The context needs a toast sink before the notify icon exists. Toasts raised before the
        // target is attached below are dropped.
        var toasts = new DeferredToasts();
        var navigator = new ShellNavigator(_culture, this);
        var dialogs = new DialogService();
        var context = new ShellContext(
            _state,
            new IpcServiceSessionFactory(Program.ConnectAsync, installation),
            dialogs,
            navigator,
            toasts,
            this,
            personal,
            ShellUrlLauncher.Instance,
            BuildInfo.From(typeof(TrayShell).Assembly),
            _culture,
            TimeProvider.System)
        {
            FirstRun = new RegistryFirstRunStore(),
            Drives = WindowsUniversalNameResolver.Instance,
            AccessUi = new AccessUi
            {
                Clients = new IpcAccessClientFactory(Program.ConnectAsync),
                DomainPicker = new WindowsDomainAccountPicker(),
                Clipboard = new TimedClipboard(),
                Helper = new ElevatedHelperLauncher(installation),
            },
        };
        _shell = new ShellViewModel(context, navigator, dialogs, this);
        _notify = new NotifyIconHost(_state, _culture);
        toasts.Target = _notify;
        _relaunch = new TrayRelaunchGate(files, RelaunchMarkerPath, TimeProvider.System);

        _notify.Clicked += OpenFlyout;
        _notify.OpenRequested += OnOpenWindowRequested;
        _notify.AddCompanyRequested += OnAddCompanyRequested;
        _notify.ExitRequested += ExitTray;
        _notify.SetupPromptClicked += ShowMainWindow;
        _state.NotificationReceived += OnNotification;
        _state.PropertyChanged += OnStateChanged;
        _state.NewerService += OnNewerService;
    }

    /// <summary>Cancels when the tray exits.</summary>
    public CancellationToken Lifetime => _lifetime.Token;

    private string AppName => UiStrings.Tray.Get("AppName", _culture);

    /// <summary>Starts the observation and opens Overview.</summary>
    public async Task StartAsync()
    {
        await _shell.Navigator.NavigateAsync(PageId.Overview, _lifetime.Token).ConfigureAwait(true);
        _state.Start();

        // An explicit show request opens the window; otherwise the tray starts silent.
        if (TrayLaunch.Parse(Environment.GetCommandLineArgs()[1..]) == TrayLaunchMode.Interactive)
            ShowMainWindow();
    }

    /// <summary>Opens (or activates) the management window.</summary>
    public void ShowMainWindow()
    {
        ShowMainWindowCore(opensSetup: true);
    }

    private void ShowMainWindowCore(bool opensSetup)
    {
        // After exit has begun, no window is created or shown.
        if (Volatile.Read(ref _exiting) != 0)
            return;
        _flyout?.Hide();
        _main ??= new MainWindow(_shell);
        // The window is also not visible after it was closed, since closing only hides it, so this
        // holds on every reopen and not just the first.
        var firstShow = !_main.IsVisible;
        if (firstShow)
            _main.Show();
        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        _main.Activate();
        // Only the explicit show paths (launch and the setup prompt) pass opensSetup. The menu's
        // and flyout's Open pass false.
        if (firstShow && opensSetup)
            _shell.MainWindowShown();
    }

    /// <summary>Explicit exit: closing the window only hides it; this path shuts the tray down.</summary>
    public void ExitTray()
    {
        _ = ExitAsync(0);
    }

    public void Report(Exception fault)
    {
        ArgumentNullException.ThrowIfNull(fault);
        // A cancellation outside shutdown is still reported as a fault.
        if (fault is OperationCanceledException && _lifetime.IsCancellationRequested)
            return; // shutdown's own unwind is not a fault
        // Only the exception's type name is logged, never its message.
        Trace.TraceError("Resident Agent tray: a handler failed with {0}", fault.GetType().Name);
        _notify.Show(AppName, Pick(TrayFault.Describe(fault)), StatusTone.Error);
    }

    /// <summary>Resolves a catalogued line for the active language (SK is first-class; every other language shows the English line).</summary>
    private string Pick(Lanmedor.Settings.SummaryLine line) =>
        _culture.TwoLetterISOLanguageName == "sk" ? line.Sk : line.En;

    private void OpenFlyout(System.Drawing.Point click)
    {
        // The toggle refuses the click that just hid the flyout, so that click does not reopen it.
        if (Volatile.Read(ref _exiting) != 0 || !_flyoutToggle.ShouldOpenOnClick())
            return; // the same click's deactivation is ignored
        if (_flyout is null)
        {
            // The flyout is created once and reused; hiding it does not close it.
            _flyout = new FlyoutWindow(_shell, _flyoutToggle);
            _flyout.OpenWindowRequested += OnOpenWindowRequested;
        }

        _flyout.ShowAt(click);
    }

    private void OnAddCompanyRequested()
    {
        _shell.AddCompanyCommand.Execute(null);
    }

    private void OnOpenWindowRequested(object? sender, EventArgs e)
    {
        ShowMainWindowCore(opensSetup: false);
    }

    private void OnNotification(object? sender, IpcNotification notification)
    {
        if (!NotificationPresenter.IsToast(notification))
            return; // silent notifications are not shown
        var toast = NotificationPresenter.Localize(notification, _culture);
        var tone = notification.Severity switch
        {
            Lanmedor.Core.AlertSeverity.Warning => StatusTone.Warning,
            Lanmedor.Core.AlertSeverity.Error or Lanmedor.Core.AlertSeverity.Critical => StatusTone.Error,
            _ => StatusTone.Neutral,
        };
        _notify.Show(AppName, toast.Text, tone);
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ServiceStateSource.HealthReasonCode) && _state.HealthReasonCode is { } reasonCode)
            _notify.Show(AppName, Pick(ReasonText.Resolve(reasonCode)), StatusTone.Warning);
    }

    private void OnNewerService(object? sender, NewerServiceEvidence evidence)
    {
        // Fire-and-forget: every fault of the relaunch is reported.
        _ = RelaunchForNewerServiceAsync(evidence);
    }

    private async Task RelaunchForNewerServiceAsync(NewerServiceEvidence evidence)
    {
        // The exchange lets only one relaunch attempt through even when events race. A refused
        // gate is not retried.
        if (Volatile.Read(ref _exiting) != 0 || Interlocked.Exchange(ref _newerServiceSeen, 1) != 0)
            return;
        try
        {
            // The gate's marker in the per-user store bounds how often the tray relaunches itself.
            if (await _relaunch.TryClaimAsync(_lifetime.Token).ConfigureAwait(true))
            {
                Trace.TraceInformation("Resident Agent tray: the service answers in a newer contract ({0}); relaunching", evidence);
                // A relaunch exits with 75 rather than the 0 of a plain exit.
                await ExitAsync(75).ConfigureAwait(true);
            }
            else
            {
                Trace.TraceWarning("Resident Agent tray: the service answers in a newer contract ({0}); relaunch refused by the gate", evidence);
                _notify.Show(AppName, Pick(ReasonText.Resolve("ipc_version_mismatch")), StatusTone.Warning);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Shutdown's own unwind is not a fault.
        }
        catch (Exception fault)
        {
            Report(fault);
        }
    }

    private async Task ExitAsync(int exitCode)
    {
        // Only the first exit or relaunch proceeds; a second call returns without touching the
        // windows.
        if (Interlocked.Exchange(ref _exiting, 1) != 0)
            return;
        try
        {
            _flyout?.Close();
            if (_main is { } window)
            {
                // Without AllowClose the main window's close only hides it.
                window.AllowClose();
                window.Close();
            }
            await DisposeAsync().ConfigureAwait(true);
        }
        catch (Exception fault)
        {
            Trace.TraceError("Resident Agent tray: exit failed with {0}", fault.GetType().Name);
        }
        finally
        {
            // The explicit exit code rides the process.
            System.Windows.Application.Current.Shutdown(exitCode);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The icon goes first so it does not linger while the rest shuts down.
        _notify.Dispose(); // removes the resident icon
        // Cancelling before the state source is disposed lets its work see the cancellation. The
        // token source is disposed only after that.
        await _lifetime.CancelAsync().ConfigureAwait(true);
        await _state.DisposeAsync().ConfigureAwait(true);
        _lifetime.Dispose();
    }

    /// <summary>A toast sink whose notify icon is attached later; it shows nothing until a target is set.</summary>
    private sealed class DeferredToasts : IToastService
    {
        public NotifyIconHost? Target { get; set; }

        public void Show(string title, string text, StatusTone tone)
        {
            // With no target yet, the toast is dropped.
            Target?.Show(title, text, tone);
        }

        public void ShowSetupPrompt(string title, string text)
        {
            Target?.ShowSetupPrompt(title, text);
        }
    }
}
