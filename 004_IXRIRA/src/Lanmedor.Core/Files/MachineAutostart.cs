namespace Lanmedor.Core;

/// <summary>The per-machine autostart of the tray for every user who signs in.</summary>
public interface IMachineAutostart
{
    /// <summary>Whether the entry is present; null when it cannot be read.</summary>
    bool? IsEnabled { get; }

    /// <summary>Writes or removes the entry; false when it could not be written.</summary>
    bool TrySet(bool enabled);
}

/// <summary>The autostart command line of the tray.</summary>
public static class MachineAutostartValue
{
    /// <summary>The quoted tray path with the argument that tells the tray it was autostarted.</summary>
    public static string For(string trayExePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(trayExePath);
        return $"\"{trayExePath}\" --autostart";
    }
}
