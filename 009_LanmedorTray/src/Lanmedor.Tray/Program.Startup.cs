using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Setup;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Ipc;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Lanmedor.Tray;

/// <summary>Connects to the resident agent's control pipe.</summary>
static partial class Program
{
    internal static Task<IpcClient> ConnectAsync(CancellationToken cancellationToken) =>
        IpcClient.ConnectAsync("WELVIVEL.ResidentAgent.v1", TimeSpan.FromSeconds(5), cancellationToken);
}

/// <summary>Stores the personal settings in the HKCU-local configuration store.</summary>
/// <remarks>
/// The language value stays under the user configuration key, while autostart combines this user's
/// Run value, the machine-wide Run value and the user's opt-out.
/// </remarks>
internal sealed class RegistryPersonalSettingsStore : IPersonalSettingsStore
{
    const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string AppKeyPath = @"Software\WELVIVEL\ResidentAgentTray";
    const string RunValueName = "WELVIVEL.ResidentAgent.Tray";
    const string LanguageValueName = "Language";

    //// The user's explicit "leave it off" answer. A persisted fact, not a removal left behind by a
    //// third party: the gate reads HKCU beside the machine value and treats the user as the authority,
    //// so our own turn-off withstands the machine-wide registration it never deletes.
    const string OptOutValueName = "AutostartOptOut";

    public Task<PersonalSettings> LoadAsync(CancellationToken cancellationToken)
    {
        using RegistryKey? appKey = Registry.CurrentUser.OpenSubKey(AppKeyPath);
        UiLanguage language = UiLanguages.Parse(appKey?.GetValue(LanguageValueName) as string);
        // HKLM is authoritative for "this computer", so the UI state agrees with the autostart gate instead of
        // reporting Off while machine-wide Windows autostart is still actively launching the tray.
        using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        bool autostartEnabled = PersonalAutostart.IsEnabled(MachineRunValueExists(), runKey?.GetValue(RunValueName) is not null, OptedOut(appKey));
        return Task.FromResult(new PersonalSettings(language, autostartEnabled));
    }

    public Task SaveAsync(PersonalSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        AutostartWrite autostart = PersonalAutostart.Save(settings.AutostartEnabled, MachineRunValueExists());
        using (RegistryKey appKey = Registry.CurrentUser.CreateSubKey(AppKeyPath))
        {
            appKey.SetValue(LanguageValueName, UiLanguages.Format(settings.Language));
            if (autostart.OptedOut)
                appKey.SetValue(OptOutValueName, 1, RegistryValueKind.DWord);
            else
                appKey.DeleteValue(OptOutValueName, false);
        }

        using RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath)!;
        if (autostart.UserRunValue)
        {
            string processPath = Environment.ProcessPath ?? throw new InvalidOperationException("Environment.ProcessPath is unavailable.");
            runKey.SetValue(RunValueName, TrayLaunch.RunValue(processPath));
        }
        else
        {
            runKey.DeleteValue(RunValueName, false);
        }
        return Task.CompletedTask;
    }

    /// <summary>Quotes the autostart value left by an older build so the next login restarts the tray.</summary>
    public static void MigrateRunValue()
    {
        try
        {
            if (Environment.ProcessPath is not { } processPath)
                return;
            using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (runKey?.GetValue(RunValueName) is string value && TrayLaunch.NeedsMigration(value, processPath))
                runKey.SetValue(RunValueName, TrayLaunch.RunValue(processPath));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Trace.TraceWarning("Resident Agent tray: the autostart value was not migrated ({0})", exception.GetType().Name);
        }
    }

    /// <summary>Removes this user's own autostart value once the machine-wide one makes it redundant.</summary>
    /// <remarks>
    /// The setup wizard enables autostart for every user (HKLM Run), so the per-user value a first run
    /// used to write only doubles the logon work: one tray still starts, but the second Run launch
    /// finds the primary tray and ends.
    /// </remarks>
    public static void RemoveUserRunValueWhenMachineWide()
    {
        try
        {
            using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (runKey is not null
                && PersonalAutostart.RemoveUserRunValue(MachineRunValueExists(), runKey.GetValue(RunValueName) is not null))
            {
                runKey.DeleteValue(RunValueName, false);
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Trace.TraceWarning("Resident Agent tray: the per-user autostart value was not removed ({0})", exception.GetType().Name);
        }
    }

    /// <summary>Reports the user's persisted autostart opt-out.</summary>
    /// <remarks>
    /// True only when the value is present and non-zero.
    /// </remarks>
    public static bool IsOptedOut()
    {
        try
        {
            using RegistryKey? appKey = Registry.CurrentUser.OpenSubKey(AppKeyPath);
            return OptedOut(appKey);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Trace.TraceWarning("Resident Agent tray: the autostart opt-out was not read ({0})", exception.GetType().Name);
            return false;
        }
    }

    static bool OptedOut(RegistryKey? appKey) => appKey?.GetValue(OptOutValueName) is int optOut && optOut != 0;

    /// <summary>Whether the machine-wide (all users) autostart value exists.</summary>
    /// <remarks>
    /// Reads HKLM through the registry provider rather than P/Invoke, like the per-user HKCU reads
    /// above.
    /// </remarks>
    static bool MachineRunValueExists()
    {
        try
        {
            using RegistryKey? runKey = Registry.LocalMachine.OpenSubKey(RunKeyPath);
            return runKey?.GetValue(RunValueName) is not null;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Trace.TraceWarning("Resident Agent tray: the all-users autostart value was not read ({0})", exception.GetType().Name);
            return false;
        }
    }
}

/// <summary>Persists the setup flags under `HKCU\Software\WELVIVEL\ResidentAgentTray`.</summary>
/// <remarks>
/// The dismissed flag an older build wrote is removed on every save.
/// </remarks>
internal sealed class RegistryFirstRunStore : IFirstRunStore
{
    const string AppKeyPath = @"Software\WELVIVEL\ResidentAgentTray";
    const string CompletedValueName = "SetupCompleted";
    const string LegacyDismissedValueName = "SetupWizardDismissed";
    const string PromptValueName = "SetupPromptShown";

    public Task<FirstRunFlags> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(AppKeyPath);
            bool completed = key?.GetValue(CompletedValueName) is int flag && flag == 1;
            bool prompted = key?.GetValue(PromptValueName) is int shown && shown == 1;
            return Task.FromResult(new FirstRunFlags(completed, prompted));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Trace.TraceWarning("Resident Agent tray: the first-run flags were not read ({0})", exception.GetType().Name);
            return Task.FromResult(FirstRunFlags.Default);
        }
    }

    public Task SaveAsync(FirstRunFlags flags, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(flags);

        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(AppKeyPath)!;
            key.SetValue(CompletedValueName, flags.SetupCompleted ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue(PromptValueName, flags.SetupPromptShown ? 1 : 0, RegistryValueKind.DWord);
            key.DeleteValue(LegacyDismissedValueName, false);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Trace.TraceWarning("Resident Agent tray: the first-run flags were not saved ({0})", exception.GetType().Name);
        }
        return Task.CompletedTask;
    }
}
