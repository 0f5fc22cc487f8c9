using System;
using System.Windows.Forms.Integration;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray;

static partial class Program
{
    /// <summary>
    /// Starts the tray.
    /// </summary>
    /// <remarks>
    /// Decides an early exit of a login launch, elects the primary tray of this user, then runs the WPF
    /// application. The asynchronous start runs in the application once Run() has started the Dispatcher.
    /// </remarks>
    [System.STAThread] // Explicit: COM/shell objects (web launch) need STA.
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        WindowsFormsHost.EnableWindowsFormsInterop();

        // A login launch of a user who opted out of autostart ends here, before any window exists.
        TrayLaunchMode launch = TrayLaunch.Parse(args);
        if (launch == TrayLaunchMode.Autostart && AutostartGate.Decide(launch, RegistryPersonalSettingsStore.IsOptedOut(), null, null) == AutostartDecision.ExitSilently)
            return 0;

        // Two same-user launches race here; the per-user kernel objects elect exactly one of them
        // primary and hand every other launch back to the tray that runs.
        if (!SingleInstanceGuard.TryBecomePrimary(activateRunning: launch == TrayLaunchMode.Interactive, out SingleInstanceGuard? guard))
            return 0;

        RegistryPersonalSettingsStore.MigrateRunValue();
        RegistryPersonalSettingsStore.RemoveUserRunValueWhenMachineWide();

        int exitCode;
        try
        {
            var app = new App(guard);
            app.InitializeComponent();
            exitCode = app.Run();
        }
        catch
        {
            // No tray taking over means the next launch is the primary again, not a phantom one.
            guard?.Dispose();
            throw;
        }

        // A relaunch starts only after the instance is released, so the new tray cannot race this
        // process's single-instance hold.
        return TrayRelaunch.Finish(exitCode, guard, ProcessTrayStarter.Instance, Environment.ProcessPath, args);
    }
}
