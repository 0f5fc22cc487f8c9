/*
 * Starts the tray once the Dispatcher runs: it loads the personal settings, applies their UI
 * culture and, for a login launch only, asks the helper service for capabilities to decide whether
 * to end silently. It then builds the TrayShell, which becomes both the fault reporter and the
 * target of the single-instance guard's activation signal. Dispatcher exceptions are caught here
 * and passed to the shell once it exists, or traced before that. The guard is released when the
 * application exits.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Ipc;

namespace Lanmedor.Tray
{
    /// <summary>Interaction logic for App.xaml</summary>
    internal partial class App : Application
    {
        /// <summary>
        /// Null when the tray started without single-instance objects, so every use is
        /// null-conditional.
        /// </summary>
        readonly SingleInstanceGuard? _guard;
        /// <summary>
        /// Assigned only after the shell is built; until then UI faults are only traced.
        /// </summary>
        IFaultReporter? _faults;

        System.Action? _showMainWindow;

        public App(SingleInstanceGuard? guard)
        {
            _guard = guard;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The task is discarded because StartAsync catches its own exceptions and turns a
            // failed start into Shutdown(1).
            _ = StartAsync();
        }

        async Task StartAsync()
        {
            try
            {
                var personalStore = new RegistryPersonalSettingsStore();
                // ConfigureAwait(true) keeps each continuation on the Dispatcher thread, which the
                // culture change and the WPF shell construction need.
                PersonalSettings settings = await personalStore.LoadAsync(CancellationToken.None).ConfigureAwait(true);
                var culture = UiLanguages.Culture(settings.Language);
                ApplyCulture(culture);

                // The range skips element 0, the executable path, so the parse sees the same
                // arguments as Main's args.
                TrayLaunchMode launch = TrayLaunch.Parse(System.Environment.GetCommandLineArgs()[1..]);
                if (launch == TrayLaunchMode.Autostart)
                {
                    // Connect only on the login path: the helper decides whether a login launch continues.
                    (bool? helperAutostart, int? loginTimeoutSeconds) = await AutostartAccess.QueryAsync(AskCapabilitiesAsync, TimeProvider.System, CancellationToken.None).ConfigureAwait(true);
                    // The opt-out is passed as false because Main has already ended an opted-out
                    // login launch before the application was created.
                    if (AutostartGate.Decide(launch, false, helperAutostart, loginTimeoutSeconds) == AutostartDecision.ExitSilently)
                    {
                        Shutdown();
                        return;
                    }
                }

                var shell = new TrayShell(personalStore);
                _showMainWindow = shell.ShowMainWindow;
                _faults = shell;
                // Listen runs the callback on a thread pool thread, so it is marshalled to the
                // Dispatcher; it is registered only after _showMainWindow is set.
                _guard?.Listen(() => Dispatcher.BeginInvoke(() => _showMainWindow?.Invoke()));
                await shell.StartAsync().ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // The tray has no console, so the trace is the only record of a failed start.
                Trace.TraceError("Resident Agent tray: start failed with {0}", exception.GetType().Name);
                // Run() returns this 1 to Main, which hands it to the relaunch step.
                Shutdown(1);
            }
        }

        /// <summary>Asks the helper for this caller's capabilities over a short-lived control session.</summary>
        static async Task<GetCallerCapabilitiesResult?> AskCapabilitiesAsync(CancellationToken cancellationToken)
        {
            try
            {
                await using IpcClient client = await Program.ConnectAsync(cancellationToken).ConfigureAwait(true);
                // Capabilities are requested only from a server that verifies as the installed
                // one; an unverified server yields null, like a missing pipe.
                return client.VerifyServer(WindowsPipeServerVerifier.ForInstalledTray()).Trusted
                    ? await client.GetCallerCapabilitiesAsync(cancellationToken).ConfigureAwait(true)
                    : null;
            }
            catch (Exception exception) when (exception is TimeoutException or System.IO.IOException or UnauthorizedAccessException)
            {
                // No service pipe at logon: no facts, and the icon shows.
                return null;
            }
        }

        static void ApplyCulture(CultureInfo culture)
        {
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            // Sets the default xml:lang for all elements, so WPF formatting and bindings follow
            // the chosen culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        }

        void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // An otherwise-silent Dispatcher throw would close the tray without a sign - route it
            // through the same path as a background fault.
            e.Handled = true;
            // The local copy keeps the null check and the Report call on the same reference.
            var reporter = _faults;
            if (reporter is not null) reporter.Report(e.Exception);
            else Trace.TraceError("Resident Agent tray: a UI fault before start: {0}", e.Exception.GetType().Name);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Releasing the lock lets the next launch become primary.
            _guard?.Dispose();
            base.OnExit(e);
        }
    }
}
