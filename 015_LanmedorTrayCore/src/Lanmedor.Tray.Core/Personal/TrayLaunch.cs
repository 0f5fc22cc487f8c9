using System.Collections.Generic;
using System.Linq;

namespace Lanmedor.Tray.Core.Personal;

public static class TrayLaunch
{
    public const string AutostartArgument = "--autostart";

    /// <summary>
    /// Presence-only: a present argument is autostart, anything else is an interactive launch.
    /// </summary>
    public static TrayLaunchMode Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Contains(AutostartArgument, StringComparer.Ordinal)
            ? TrayLaunchMode.Autostart
            : TrayLaunchMode.Interactive;
    }

    public static string RunValue(string exePath)
    {
        ArgumentNullException.ThrowIfNull(exePath);
        if (string.IsNullOrWhiteSpace(exePath) || exePath.Contains('"', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The tray exe path must be non-empty and must not contain a quote.", nameof(exePath));
        }

        return $"\"{exePath}\" {AutostartArgument}";
    }

    /// <summary>
    /// True only for the exact <c>"path"</c> value a v1 tray wrote, so a customized value is kept. The
    /// comparison ignores case.
    /// </summary>
    public static bool NeedsMigration(string? current, string exePath)
    {
        ArgumentNullException.ThrowIfNull(exePath);
        return current is not null
            && string.Equals(current, $"\"{exePath}\"", StringComparison.OrdinalIgnoreCase);
    }
}
