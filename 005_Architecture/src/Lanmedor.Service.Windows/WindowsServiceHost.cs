using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Lanmedor.Engine;
using Lanmedor.Service.Windows.Ipc;
using Lanmedor.Service.Windows.Update;
using Serilog.Events;
using WindowsFacilities;

namespace Lanmedor.Service.Windows;

/// <summary>
/// Host assembly for the Resident Agent running as a Windows service.
///
/// <para>Everything platform-specific is confined here so the shared engine
/// stays portable.</para>
/// </summary>
public static class WindowsServiceHost
{
    /// <summary>
    /// Builds the service host: the Windows service lifetime, the file log
    /// under the data root, the Windows adapters, and the engine configured
    /// from <see cref="ServiceBuildConfig"/>.
    /// </summary>
    public static IHost Build(string[] args, DataRootLayout layout, ServiceBuildConfig config)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(config);

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(static options => options.ServiceName = WindowsServiceRegistration.ServiceName);

        // Started by the SCM this runs under the machine account in session 0,
        // so the lifetime is replaced with the session-aware one. Registered
        // BEFORE the engine.
        if (WindowsServiceHelpers.IsWindowsService())
        {
            builder.Services.AddSingleton<IHostLifetime, SessionAwareServiceLifetime>();
        }

        // Clears the console formatter and attaches the file sink under the
        // data root. A Windows service has no console, so without this the
        // engine's start-failure lines would be left unread.
        builder.Logging.ClearProviders();
        RpLogging.AddResidentAgentFileLog(builder.Logging, layout.LogsDirectory, LogEventLevel.Information);

        // Elsewhere the engine runs as a console process over the stand-ins of the Windows facilities.
        if (OperatingSystem.IsWindows())
        {
            builder.Services.AddResidentAgentWindowsAdapters(layout, config);
        }
        else
        {
            builder.Logging.AddConsole();
            builder.Services.AddWindowsFacilityStandIns(
                layout, SessionTrayLauncher.InstalledTrayPath(AppContext.BaseDirectory));
        }

        builder.Services.AddResidentAgent(config.ToOptions(layout.Root));

        return builder.Build();
    }
}
