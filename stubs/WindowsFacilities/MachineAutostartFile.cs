// Stand-in for the machine-wide tray autostart (the HKLM Run value written by
// Lanmedor.Service.Windows WindowsMachineAutostart) on a machine without a registry: an entry file
// under the data root that holds the command line while autostart is on.
using Lanmedor.Core;

namespace WindowsFacilities;

/// <summary>The autostart entry as a file: present means enabled, and it holds <see cref="Value"/>.</summary>
public sealed class MachineAutostartFile : IMachineAutostart
{
    private readonly string _entryPath;

    /// <param name="entryPath">The entry file.</param>
    /// <param name="trayExePath">The tray executable the entry starts.</param>
    public MachineAutostartFile(string entryPath, string trayExePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryPath);
        _entryPath = Path.GetFullPath(entryPath);
        Value = MachineAutostartValue.For(trayExePath);
    }

    public string Value { get; }

    /// <remarks>Presence only, as the Run value is read; null when the folder cannot be read.</remarks>
    public bool? IsEnabled
    {
        get
        {
            try
            {
                return new FileInfo(_entryPath).Exists;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }
    }

    public bool TrySet(bool enabled)
    {
        try
        {
            if (enabled)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_entryPath)!);
                File.WriteAllText(_entryPath, Value + "\n");
            }
            else
            {
                File.Delete(_entryPath);
            }

            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
