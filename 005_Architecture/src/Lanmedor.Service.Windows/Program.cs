using System.Globalization;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Lanmedor.Contracts.Frame;
using Lanmedor.Core;
using Lanmedor.Engine;
using Lanmedor.Ipc;
using Lanmedor.Service.Windows.Disk;
using Lanmedor.Service.Windows.Security;
using WindowsFacilities;

namespace Lanmedor.Service.Windows;

/// <summary>
/// The service executable: the installer's <c>--seed-access-policy</c> verb, the elevated
/// <c>--admin-bootstrap</c> helper the tray launches, or the engine's host. A refused start goes
/// through <see cref="StartRefusal"/>; otherwise the exit code is the one the engine recorded.
/// </summary>
public static class Program
{
    /// <summary>
    /// Names the data root of a start that is not on Windows; on Windows the root is always
    /// <see cref="WindowsServiceRegistration.DefaultDataRoot"/>.
    /// </summary>
    public const string DataRootVariable = "RESIDENTAGENT_DATA_ROOT";

    /// <summary>The data root of a start that is not on Windows when the variable names none.</summary>
    public const string UnixDefaultDataRoot = "/var/lib/WELVIVEL/ResidentAgent";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    public static Task<int> Main(string[] args) => RunAsync(
        args,
        new DataRootLayout(DataRoot()),
        static () => ServiceBuildConfig.FromAssembly(typeof(Program).Assembly));

    /// <summary>The verbs, else the start with the build inputs <paramref name="readConfig"/> reads.</summary>
    internal static async Task<int> RunAsync(string[] args, DataRootLayout layout, Func<ServiceBuildConfig> readConfig)
    {
        if (SeedAccessPolicyCommand.IsInvocation(args))
        {
            return await SeedAccessPolicyCommand.RunAsync(args, layout,
                OperatingSystem.IsWindows() ? new WindowsFileSystem() : new PhysicalFileSystem(), Console.Out, CancellationToken.None,
                OperatingSystem.IsWindows() ? new WindowsLocalAccounts() : new LocalAccountsFile(WindowsFacilityStandIns.LocalAccountsPath(layout)))
                .ConfigureAwait(false);
        }

        if (AdminBootstrapProtocol.IsInvocation(args))
        {
            return await AdminBootstrapAsync(args).ConfigureAwait(false);
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                WindowsAclApplier.SecureParent(layout);
                new WindowsAclApplier().Apply(layout);
            }
            else
            {
                Directory.CreateDirectory(layout.Root);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // A root that could not be secured is no place for the refusal's witness.
            return await StartRefusal.ReportAsync(args, null, StartRefusal.CodeOf(exception)).ConfigureAwait(false);
        }

        IHost? host = null;
        try
        {
            host = WindowsServiceHost.Build(args, layout, readConfig());
            await host.StartAsync().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            host?.Dispose();
            return await StartRefusal.ReportAsync(args, layout, StartRefusal.CodeOf(exception)).ConfigureAwait(false);
        }

        using (host)
        {
            await host.WaitForShutdownAsync().ConfigureAwait(false);
        }

        return Environment.ExitCode;
    }

    private static string DataRoot() => OperatingSystem.IsWindows()
        ? WindowsServiceRegistration.DefaultDataRoot()
        : Environment.GetEnvironmentVariable(DataRootVariable) is { Length: > 0 } root ? root : UnixDefaultDataRoot;

    /// <summary>
    /// The elevated helper: checks its own token (on Windows; elsewhere the service's check of the
    /// pipe's peer is the only one), then proposes and confirms the bootstrap over the pipe.
    /// </summary>
    private static async Task<int> AdminBootstrapAsync(string[] args)
    {
        if (AdminBootstrapProtocol.ParseMode(args) is not { } mode)
        {
            return AdminBootstrapProtocol.ExitUsage;
        }

        if (OperatingSystem.IsWindows())
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (AdminBootstrapProtocol.CheckStart(identity.User?.Value,
                    new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) is { } refused)
            {
                return refused;
            }
        }

        IpcClient client;
        try
        {
            client = await IpcClient.ConnectAsync(IpcContract.PipeName, ConnectTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return AdminBootstrapProtocol.ExitServiceUnreachable;
        }

        await using (client.ConfigureAwait(false))
        {
            bool slovak = string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "sk", StringComparison.Ordinal);
            return await AdminBootstrapProtocol.RunAsync(mode, slovak, client, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
