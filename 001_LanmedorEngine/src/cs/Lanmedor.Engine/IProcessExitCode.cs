namespace Lanmedor.Engine;

/// <summary>
/// Records a worker process's exit code for local diagnostics.
/// </summary>
public interface IProcessExitCode
{
    /// <summary>Persist one exit code.</summary>
    void Record(int exitCode);
}
