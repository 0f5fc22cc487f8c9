namespace Lanmedor.Tray.Core.Setup;

/// <summary>A picked root folder: the path the service is given and the drive letter it was picked through.</summary>
/// <param name="Path">The path to submit: the UNC target of a mapped drive, else the picked path.</param>
/// <param name="MappedFrom">The drive (<c>Z:</c>) the user picked it through, or null when none was mapped.</param>
public sealed record RootPick(string Path, string? MappedFrom);

/// <summary>The resolver where no drive is mapped: every path is its own name.</summary>
public sealed class NoMappedDrives : IUniversalNameResolver
{
    private NoMappedDrives()
    {
    }

    public static NoMappedDrives Instance { get; } = new();

    public string? TryGetUniversalName(string path) => null;
}
