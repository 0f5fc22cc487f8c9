using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Update.Abstractions;

namespace Lanmedor.Engine;

/// <summary>
/// Registers the Resident Agent Engine singletons. The composition roots own
/// the options instance.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the options, the Engine's services and the hosted
    /// <see cref="ResidentAgentService"/>. Platform seams get neutral defaults via
    /// <c>TryAdd*</c>, so a composition root that registers its own provider
    /// before this call keeps it.
    /// </summary>
    public static IServiceCollection AddResidentAgent(
        this IServiceCollection services,
        ResidentAgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        services.AddSingleton(options);
        services.TryAddSingleton(TimeProvider.System);
        // Physical .NET IO.
        services.TryAddSingleton<IRpFileSystem, PhysicalFileSystem>();
        // No crash injection by default.
        services.TryAddSingleton<ICrashPoints>(NoCrashPoints.Instance);
        services.TryAddSingleton<IVolumeInfo, DriveInfoVolumeInfo>();
        // Neutral default bindings: the OS-specific providers are a
        // composition-root concern.
        services.TryAddSingleton<IPipeSecurityFactory>(NeutralPipeSecurityFactory.Instance);
        services.TryAddSingleton<ICallerIdentityProvider>(NeutralCallerIdentityProvider.Instance);
        services.TryAddSingleton<IHostSessionModel>(SingleUserHostSessionModel.Instance);
        services.TryAddSingleton<ISessionEvents>(NoSessionEvents.Instance);
        services.TryAddSingleton<IUpdateSignatureVerifier>(NeutralUpdateSignatureVerifier.Instance);
        services.TryAddSingleton<IInstallerLauncher>(NeutralInstallerLauncher.Instance);
        services.TryAddSingleton<IInstallerVersionReader>(NeutralInstallerVersionReader.Instance);
        // INotifier forwards to the single EngineNotifier instance.
        services.TryAddSingleton<EngineNotifier>();
        services.TryAddSingleton<INotifier>(static sp => sp.GetRequiredService<EngineNotifier>());
        // The exit code the runtime asks for is recorded here and read by the
        // composition root after the host has stopped.
        services.TryAddSingleton<IProcessExitCode>(EnvironmentProcessExitCode.Instance);
        services.TryAddSingleton<ResidentAgentRuntime>();
        services.AddHostedService<ResidentAgentService>();
        return services;
    }
}
