using System.Threading;
using System.Threading.Tasks;

namespace Lanmedor.Tray.Core.Access;

/// <summary>
/// The default: nothing is spawned, so a headless host answers exactly like an operator who cancelled
/// UAC.
/// </summary>
public sealed class NoElevatedHelper : IElevatedHelperLauncher
{
    public static readonly NoElevatedHelper Instance = new();

    private NoElevatedHelper()
    {
    }

    public Task<int?> RunAsync(string modeArgument, CancellationToken cancellationToken) =>
        Task.FromResult<int?>(null);
}
