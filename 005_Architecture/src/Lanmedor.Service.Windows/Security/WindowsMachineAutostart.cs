using Microsoft.Win32;
using Lanmedor.Core;

namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// Windows' all-users interactive autorun — the <c>HKLM</c> Run key value
/// that starts the tray.
/// </summary>
/// <remarks>
/// Presence only: whether the value is absent, or present at all, is the
/// whole reading — the command line is never parsed back out of it.
///
/// A process that cannot write HKLM Run — it is not elevated — gets
/// <see langword="false"/> from <see cref="TrySet"/>. Reading needs no
/// elevation, only writing does.
/// </remarks>
public sealed class WindowsMachineAutostart : IMachineAutostart
{
    /// <summary>The value name under the Run key.</summary>
    private const string ValueName = "WELVIVEL.ResidentAgent.Tray";

    /// <summary>The Run key, under <c>HKEY_LOCAL_MACHINE</c>.</summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly string _value;

    /// <param name="trayExePath">The running tray executable's own path.</param>
    public WindowsMachineAutostart(string trayExePath) =>
        _value = MachineAutostartValue.For(trayExePath);

    /// <inheritdoc />
    public string Value => _value;

    /// <inheritdoc />
    /// <remarks><c>null</c> when the key itself cannot be read.</remarks>
    public bool? IsEnabled
    {
        get
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(RunKey);
                return key?.GetValue(ValueName) is string;
            }
            catch (Exception e) when (e is System.Security.SecurityException
                                          or UnauthorizedAccessException
                                          or IOException)
            {
                return null;
            }
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Creates the Run key when it is absent, so enabling writes an actual
    /// <c>REG_SZ</c>.
    /// </remarks>
    public bool TrySet(bool enabled)
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .CreateSubKey(RunKey, writable: true);
            if (enabled)
            {
                key.SetValue(ValueName, _value, RegistryValueKind.String);
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch (Exception e) when (e is System.Security.SecurityException
                                      or UnauthorizedAccessException
                                      or IOException)
        {
            return false;
        }
    }
}
