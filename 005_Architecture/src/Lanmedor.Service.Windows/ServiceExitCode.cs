using Microsoft.Extensions.Hosting;
using System.ServiceProcess;
using Lanmedor.Engine;

namespace Lanmedor.Service.Windows;

/// <summary>
/// Windows-service counterpart of <c>ConsoleExitCode</c>. The service host
/// records the code on both surfaces a stopping service exposes:
/// <c>Environment.ExitCode</c> and <see cref="ServiceBase.ExitCode"/> (the
/// code the service control manager reports).
/// </summary>
public sealed class ServiceExitCode : IProcessExitCode
{
    private readonly IHostLifetime lifetime;

    /// <param name="lifetime">
    /// The bound <see cref="IHostLifetime"/>. When it is the
    /// <c>ServiceBase</c> the SCM started, its <c>ExitCode</c> is set; under the
    /// console lifetime only <c>Environment.ExitCode</c> applies.
    /// </param>
    public ServiceExitCode(IHostLifetime lifetime)
    {
        this.lifetime = lifetime;
    }

    /// <inheritdoc />
    public void Record(int exitCode)
    {
        Environment.ExitCode = exitCode;

        if (lifetime is ServiceBase service)
        {
            service.ExitCode = exitCode;
        }
    }
}
