// Registers the stand-ins of this folder for a start on a machine that is not Windows, in place of
// the Windows adapters (Lanmedor.Service.Windows WindowsServiceRegistration
// .AddResidentAgentWindowsAdapters). What has no stand-in here keeps the engine's neutral default.
using System.Runtime.Versioning;
using Lanmedor.Core;
using Lanmedor.Engine;
using Lanmedor.Ipc;
using Lanmedor.Update.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace WindowsFacilities;

/// <summary>The stand-ins' registration and the files they keep under the data root.</summary>
public static class WindowsFacilityStandIns
{
    /// <summary>The local users and groups.</summary>
    public static string LocalAccountsPath(DataRootLayout layout) => Path.Join(layout.ConfigDirectory, "local-accounts.json");

    /// <summary>
    /// Binds the stand-ins behind the ports the Windows adapters fill: key custody, local accounts,
    /// file owners, folder DACLs, machine autostart, the pipe's access and its caller's identity, the tray relaunch and
    /// the installer. Updates are verified by the release key.
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    public static IServiceCollection AddWindowsFacilityStandIns(
        this IServiceCollection services, DataRootLayout layout, string trayPath)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(layout);
        var accounts = new LocalAccountsFile(LocalAccountsPath(layout));
        var acls = new FolderAclFile(Path.Join(layout.ConfigDirectory, "folder-acls.json"), accounts);
        string updates = Path.Join(layout.Root, "updates");

        services.AddSingleton<ISecretStore>(new FileSecretStore(layout.SecretsDirectory));
        services.AddSingleton<ILocalAccounts>(accounts);
        services.AddSingleton<IFileOwnerReader>(new UnixFileOwnerReader(accounts));
        services.AddSingleton<IFolderAclReader>(acls);
        services.AddSingleton<IFolderAclWriter>(acls);
        services.AddSingleton<IMachineAutostart>(new MachineAutostartFile(
            Path.Join(layout.ConfigDirectory, "autostart", "WELVIVEL.ResidentAgent.Tray"), trayPath));
        services.AddSingleton<IPipeSecurityFactory>(new UnixPipeSecurityFactory());
        services.AddSingleton<ICallerIdentityProvider>(new UnixPeerIdentityProvider(accounts));
        services.AddSingleton<ISessionTrayLauncher>(sp => new LogindTrayLauncher(
            trayPath, LogindTrayLauncher.SessionsDirectory, Path.Join(updates, "tray-launches.log"), accounts, sp.GetService<TimeProvider>()));
        services.AddSingleton<IInstallerVersionReader>(new PackageVersionReader());
        services.AddSingleton<IInstallerLauncher>(sp => new PackageInstallerLauncher(
            layout.UpdateStagingDirectory, Path.Join(updates, "installed.json"), sp.GetService<TimeProvider>()));
        services.AddSingleton<IUpdateSignatureVerifier>(ReleaseKeySignatureVerifier.Instance);

        return services;
    }
}
