using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lanmedor.Core;
using Lanmedor.Engine;
using Lanmedor.Ipc;
using Lanmedor.Queue;
using Lanmedor.Service.Windows.Disk;
using Lanmedor.Service.Windows.Ipc;
using Lanmedor.Service.Windows.Security;
using Lanmedor.Service.Windows.Update;
using Lanmedor.Settings;
using Lanmedor.Update;
using Lanmedor.Update.Abstractions;

namespace Lanmedor.Service.Windows;

/// <summary>
/// Composition for the Resident Agent running as a Windows service:
/// the OS adapters that make the portable engine a real one on this host.
/// </summary>
public static class WindowsServiceRegistration
{
    /// <summary>The one stable service name.</summary>
    public const string ServiceName = "WELVIVEL.ResidentAgent";

    /// <summary>
    /// The default data root under <c>ProgramData</c>, resolved as a real path
    /// without verifying that it exists yet.
    /// </summary>
    public static string DefaultDataRoot() =>
        Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "WELVIVEL", "ResidentAgent");

    /// <summary>
    /// Binds the real OS adapters behind every port the engine resolves: the
    /// secret store (DPAPI under the entropy file), volume and ACL facts, the
    /// file system, pipe security, caller identity, session state, update
    /// verification and installation, the tray launcher, the exit code, local
    /// accounts and machine autostart.
    ///
    /// <para>Everything is registered as a singleton.</para>
    /// </summary>
    public static IServiceCollection AddResidentAgentWindowsAdapters(
        this IServiceCollection services,
        DataRootLayout layout,
        ServiceBuildConfig config)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(config);

        services.AddSingleton(new EntropyFile(Path.Join(
            layout.ConfigDirectory,
            "entropy.bin")));
        services.AddSingleton<ISecretStore>(sp => new DpapiSecretStore(
            layout.SecretsDirectory,
            sp.GetRequiredService<EntropyFile>(),
            sp.GetRequiredService<ILogger<DpapiSecretStore>>()));

        services.AddSingleton<IVolumeInfo, WindowsVolumeInfo>();
        services.AddSingleton<IRootDriveProbe, WindowsRootDriveProbe>();
        services.AddSingleton<IFolderAclReader, WindowsFolderAclReader>();
        services.AddSingleton<IFileOwnerReader, WindowsFileOwnerReader>();
        services.AddSingleton<IRpFileSystem, WindowsFileSystem>();

        services.AddSingleton<IPipeSecurityFactory, WindowsPipeSecurityFactory>();
        services.AddSingleton<ICallerIdentityProvider, WindowsCallerIdentityProvider>();
        services.AddSingleton<IHostSessionModel, WindowsHostSessionModel>();

        // One event source shared by both roles: whatever publishes session
        // events and every reader resolve the same instance.
        services.AddSingleton<SessionEventSource>();
        services.AddSingleton<ISessionEvents>(sp => sp.GetRequiredService<SessionEventSource>());

        services.AddSingleton<IUpdateSignatureVerifier>(sp => new AuthenticodeVerifier(
            config.PinnedPublisher,
            sp.GetRequiredService<ILogger<AuthenticodeVerifier>>()));
        services.AddSingleton<IInstallerVersionReader, MsiProductVersionReader>();
        services.AddSingleton<IInstallerLauncher>(sp => new MsiexecInstallerLauncher(
            layout,
            sp.GetRequiredService<ILogger<MsiexecInstallerLauncher>>()));
        services.AddSingleton<ISessionTrayLauncher>(sp => new SessionTrayLauncher(
            SessionTrayLauncher.InstalledTrayPath(AppContext.BaseDirectory),
            sp.GetRequiredService<ILogger<SessionTrayLauncher>>()));

        services.AddSingleton<IProcessExitCode, ServiceExitCode>();
        services.AddSingleton<ILocalAccounts, WindowsLocalAccounts>();
        services.AddSingleton<IFolderAclWriter>(sp => new WindowsFolderAclWriter(
            sp.GetRequiredService<IRootDriveProbe>()));
        services.AddSingleton<IMachineAutostart>(static _ => new WindowsMachineAutostart(
            SessionTrayLauncher.InstalledTrayPath(AppContext.BaseDirectory)));

        return services;
    }
}
