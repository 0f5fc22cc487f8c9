using System.Globalization;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Setup;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// §9.1: The services a page may use, assembled once per window by the host.
/// Pages do not touch the service, the IPC pipe, the clipboard, the dialog
/// layer or the dispatcher. Access Consent itself stays out of this contract
/// (§9.1, §20.2): the drive page needs only the guided access-management flow
/// and sees no agent principal, path or work-folder fact, and no consent
/// button. Profile content reaches the shell only through the personal layer
/// (§15.31, §18.6).
/// </summary>
public sealed record ShellContext(
    ServiceStateSource State,
    IServiceSessionFactory Sessions,
    IDialogService Dialogs,
    IShellNavigation Navigation,
    IToastService Toasts,
    IFaultReporter Faults,
    IPersonalSettingsStore Personal,
    IUrlLauncher Urls,
    BuildInfo Build,
    CultureInfo Culture,
    TimeProvider Time)
{
    /// <summary>
    /// The tour on the Overview page (§7.8). Per process: a reopened window
    /// counts as a first run.
    /// </summary>
    public SetupCoordinator Setup { get; init; } = new();

    /// <summary>
    /// First-run memory in Core, memory-only until the runtime host supplies
    /// the same file the installed tray uses. Headless callers and tests must
    /// observe a first run every construction.
    /// </summary>
    public IFirstRunStore FirstRun { get; init; } = new InMemoryFirstRunStore();

    /// <summary>
    /// §18.5: Mutating actions serialise through one gate keyed on the service
    /// instance id; it owns the busy flag the Overview action buttons bind to.
    /// </summary>
    public WriteGate Writes { get; } = new(State);

    /// <summary>
    /// §15.5: The Universal-Name resolver the access flow starts from when the
    /// person only knows a drive letter. Headless callers and tests see no
    /// mapped drive; the Windows host supplies the network lookup.
    /// </summary>
    public IUniversalNameResolver Drives { get; init; } = NoMappedDrives.Instance;

    /// <summary>
    /// §20.2: Mode-dependent access vocabulary. Neutral by default; the host
    /// supplies the set for the installed mode.
    /// </summary>
    public AccessUi AccessUi { get; init; } = AccessUi.Neutral;
}
