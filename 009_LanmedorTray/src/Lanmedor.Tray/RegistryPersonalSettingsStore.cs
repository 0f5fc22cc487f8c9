using System;
using System.Diagnostics;
using Microsoft.Win32;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Setup;

namespace Lanmedor.Tray;

/// <summary>
/// Opens an https URL in the user's default browser.
/// </summary>
/// <remarks>
/// HTTPS only: any other URL is refused.
/// </remarks>
internal sealed class ShellUrlLauncher : IUrlLauncher
{
    public static readonly ShellUrlLauncher Instance = new ShellUrlLauncher();

    public void Open(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Only an absolute https URL is opened.", nameof(url));

        using Process? process = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }
}
