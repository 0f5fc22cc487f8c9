namespace Lanmedor.Tray.Core.Access;

/// Runs the elevated helper in the given mode and completes with its exit code, when one was obtained.
public interface IElevatedHelperLauncher
{
    Task<int?> RunAsync(string modeArgument, CancellationToken cancellationToken);
}
