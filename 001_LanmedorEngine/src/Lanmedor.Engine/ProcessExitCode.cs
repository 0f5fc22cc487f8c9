namespace Lanmedor.Engine;

/// <summary>
/// Process terminus as this process communicates it: with BackgroundService's
/// <c>BackgroundServiceExceptionBehavior.StopHost</c>, a worker fault stops the
/// host, <c>Program.Main</c>'s finally maps <c>Environment.ExitCode</c> to the
/// service's process exit, and the instance terminates observably for the
/// SCM/§12.9.2 restart path.
/// </summary>
public interface IProcessExitCode
{
    /// <summary>
    /// Records <paramref name="exitCode"/> as the process terminus.
    /// </summary>
    void Record(int exitCode);
}

/// <summary>Production seam: the host's own <c>Environment.ExitCode</c>.</summary>
public sealed class EnvironmentProcessExitCode : IProcessExitCode
{
    public static EnvironmentProcessExitCode Instance { get; } = new();

    /// <summary>
    /// Environment.ExitCode is process-wide, so the last Record before exit wins.
    /// </summary>
    public void Record(int exitCode) => Environment.ExitCode = exitCode;
}
