/*
 * The harness itself serves as fault reporter, shell host, toast service, URL launcher and pipe
 * server verifier: faults and toast texts go into lists that tests read, while window, exit and
 * URL requests do nothing. The state source, sessions and access clients all connect through one
 * shared factory to the IpcHarness pipe. A PropertyChanged handler on the dialog service passes
 * each newly shown dialog to Answer exactly once. The engine's access administration is built from
 * an accounts file written into the data root's config folder.
 */
using System.Globalization;
using System.IO.Pipes;
using Lanmedor.Core;
using Lanmedor.Engine;
using Lanmedor.Ipc;
using Lanmedor.Settings;
using Lanmedor.Tests.Ipc;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Personal;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using WindowsFacilities;

namespace Lanmedor.Tests.Tray;

/// <summary>
/// The tray's shell as its start builds it — state source, navigator, dialog host, IPC session
/// factories — over an <see cref="IpcHarness"/> engine whose caller is an RP administrator. Every
/// dialog opened is handed to <see cref="Answer"/>; by default a change's summary is confirmed.
/// </summary>
internal sealed class TrayHarness : IFaultReporter, IShellHost, IToastService, IUrlLauncher, IPipeServerVerifier, IAsyncDisposable
{
    /// <summary>
    /// SIDs for the caller and the administrators group. The identity, the policy text and the
    /// accounts file all repeat them, so group membership agrees everywhere.
    /// </summary>
    public const string AnnaSid = "S-1-5-21-1-2-3-1001";
    public const string AdminGroup = "S-1-5-21-1-2-3-1010";

    /// <summary>
    /// Grants write access to administrators through the AdminGroup SID, and lists no companies.
    /// </summary>
    private const string Policy = """
        {"schemaVersion":"1.0","adminGroupSid":"S-1-5-21-1-2-3-1010","writeAccess":"admins","companies":[]}
        """;

    /// <summary>
    /// Dialogs already answered, so a later property change while the same dialog is current does
    /// not answer it again.
    /// </summary>
    private readonly HashSet<DialogViewModel> _answered = [];

    public TrayHarness()
    {
        // The fixed identity makes every pipe caller Anna, a member of the admin group.
        // Administration is passed as a factory that receives the harness.
        Ipc = new IpcHarness(new IpcHarness.FixedIdentity(new(AnnaSid, @"PC\anna", [AdminGroup], 1)), Policy, Administration);
        // Opens a new client for each call, with a five-second connect timeout; the state channel,
        // sessions and access clients share it.
        Func<CancellationToken, Task<IpcClient>> connect = ct => IpcClient.ConnectAsync(Ipc.PipeName, TimeSpan.FromSeconds(5), ct);
        State = new ServiceStateSource(
            new IpcServiceStateChannel(connect, Ipc.Settings.Files, Path.Join(Ipc.Settings.DataRoot, "health.json")), this, TimeProvider.System);
        Dialogs = new DialogService();
        // A fixed "en" culture keeps the texts that tests compare stable.
        var culture = CultureInfo.GetCultureInfo("en");
        Navigator = new ShellNavigator(culture, this);
        Context = new ShellContext(State, new IpcServiceSessionFactory(connect, this), Dialogs, Navigator, this, this,
            new InMemoryPersonalSettingsStore(), this, BuildInfo.Create(new Version(1, 4, 0), "stable"), culture, TimeProvider.System)
        {
            AccessUi = new AccessUi { Clients = new IpcAccessClientFactory(connect) },
        };
        Shell = new ShellViewModel(Context, Navigator, Dialogs, this);
        // Answer runs synchronously inside the change notification, while the dialog is current.
        Dialogs.PropertyChanged += (_, _) =>
        {
            if (Dialogs.Current is { } dialog && _answered.Add(dialog))
            {
                Answer(dialog);
            }
        };
    }

    public IpcHarness Ipc { get; }

    public ServiceStateSource State { get; }

    public DialogService Dialogs { get; }

    public ShellNavigator Navigator { get; }

    public ShellContext Context { get; }

    public ShellViewModel Shell { get; }

    /// <summary>What a test does with each dialog as it opens.</summary>
    public Action<DialogViewModel> Answer { get; set; } = dialog => (dialog as ConfirmChangeDialogViewModel)?.ConfirmCommand.Execute(null);

    public List<Exception> Faults { get; } = [];

    public List<string> Toasts { get; } = [];

    public CancellationToken Lifetime => CancellationToken.None;

    public void Report(Exception fault) => Faults.Add(fault);

    public void ShowMainWindow()
    {
    }

    public void ExitTray()
    {
    }

    /// <summary>
    /// Only the toast text is kept. For a setup prompt the title is kept instead, which is what the
    /// setup test compares.
    /// </summary>
    public void Show(string title, string text, StatusTone tone) => Toasts.Add(text);

    public void ShowSetupPrompt(string title, string text) => Toasts.Add(title);

    public void Open(Uri url)
    {
    }

    /// <summary>Trusts the test's own server, where the installed tray checks the service's process.</summary>
    public PipeServerVerdict Verify(NamedPipeClientStream connection) => PipeServerVerdict.Trust;

    /// <summary>
    /// Throws InvalidCastException if the page for that id is of another type.
    /// </summary>
    public T Page<T>(PageId id) where T : PageViewModel => (T)Navigator.Page(id);

    public async ValueTask DisposeAsync()
    {
        // The state source is disposed before the engine harness.
        await State.DisposeAsync();
        await Ipc.DisposeAsync();
    }

    /// <summary>The engine's access administration over the stand-ins, on Anna's machine: her account and the administrators group.</summary>
    private static EngineAccessAdministration Administration(IpcHarness ipc)
    {
        // CreateDirectory returns the existing folder if the harness already made it.
        var config = Directory.CreateDirectory(Path.Join(ipc.Settings.DataRoot, "config")).FullName;
        // In this $$ raw string, doubled braces interpolate and single braces are JSON. It lists
        // Anna and the admin group, with Anna as a member.
        File.WriteAllText(Path.Join(config, "local-accounts.json"), $$"""
            {"machineSid":"S-1-5-21-1-2-3","users":[{"sid":"{{AnnaSid}}","name":"PC\\anna","uid":1001}],
             "groups":[{"sid":"{{AdminGroup}}","name":"PC\\RP Admins","members":["{{AnnaSid}}"]}]}
            """);
        var accounts = new LocalAccountsFile(Path.Join(config, "local-accounts.json"));
        // The same file object fills two constructor roles below.
        var acls = new FolderAclFile(Path.Join(config, "folder-acls.json"), accounts);
        return new EngineAccessAdministration(
            new AccessChangeService(ipc.Settings.Service, ipc.Policy, accounts, ipc.Settings.Files, false), ipc.Settings.Service,
            ipc.Settings.Files, acls, acls, null, new MachineAutostartFile(Path.Join(config, "autostart"), "tray"), () => null, false, []);
    }
}
