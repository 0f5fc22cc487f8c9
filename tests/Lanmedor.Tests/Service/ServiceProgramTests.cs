/*
 * Drives the built service program end to end: some tests start it as a child process with its own
 * temporary data root and talk to it over its IPC pipe, and others call Program.RunAsync
 * in-process for the verbs and the refused start. Start records each child in _started and
 * collects its stdout and stderr into _output. Dispose later kills any child still running.
 * ConnectAsync waits for the first started process's pipe socket, and ConfirmAsync confirms a
 * proposal the engine returned. Until polls a condition and puts the collected output in its
 * failure message, so a stuck child process shows its log.
 */
using System.Diagnostics;
using System.Text;
using Lanmedor.Contracts.Frame;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Engine;
using Lanmedor.Ipc;
using Lanmedor.Service.Windows;
using Lanmedor.Service.Windows.Security;
using Lanmedor.Settings;
using Lanmedor.Tests.FileContract;
using Lanmedor.Tests.RpServer;
using Lanmedor.Tests.Settings;
using Mono.Unix.Native;
using WindowsFacilities;
using ServiceProgram = Lanmedor.Service.Windows.Program;

namespace Lanmedor.Tests.Service;

/// <summary>
/// The service executable as it is started: the built program as a child process over a temporary data root (its
/// temp folder, and so its pipe's socket, under the test's folder), or <c>Program</c>'s entry in-process for the
/// verbs and the refused start. Off Windows the start runs over the stand-ins of stubs/WindowsFacilities.
/// </summary>
public sealed class ServiceProgramTests : IDisposable
{
    private const string CompanyId = "company-1";
    private const string Dic = FileContractFixture.Dic;
    /// <summary>
    /// Used as both uid and gid for the setpriv helper, and as the last part of that account's SID
    /// in the accounts file.
    /// </summary>
    private const int Nobody = 65534;
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Each child gets this folder as TMPDIR, and the data root is under it too, so the pipe socket
    /// and all written files go away with it.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("service-").FullName;
    private readonly StringBuilder _output = new();
    private readonly List<Process> _started = [];

    private string DataRoot => Path.Join(_temp, "data");

    private string Root => Path.Join(_temp, "erp");

    private DataRootLayout Layout => new(DataRoot);

    public void Dispose()
    {
        // Running children are killed with their whole tree and waited for before the folder is
        // deleted, because files they hold open could block the delete.
        foreach (var process in _started)
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }

        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task The_engine_process_serves_its_pipe_sends_an_outbound_document_and_stops_on_ctrl_c_with_exit_code_0()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        Directory.CreateDirectory(Root);
        // Started before any pipe use; ConnectAsync watches _started[0], which is this engine
        // process.
        var engine = Start();
        // The client is disposed at the end of this block, so the file below is sent while no IPC
        // session is open.
        await using (var client = await ConnectAsync())
        {
            var current = (await client.GetSettingsAsync(None)).Settings;
            // A single proposal points the engine at the new ERP root and at the test server, and
            // adds one company together with the caller's key.
            var proposed = await client.ProposeChangeAsync(new ProposeChangeRequest(current with
            {
                Root = Root,
                Server = current.Server with { BaseUrl = server.BaseAddress.ToString() },
                Companies = [SettingsFixture.Company(CompanyId, Dic)],
            }, [new KeyChangeWire(CompanyId, caller.Key.Reveal())]), None);
            Assert.Null((await ConfirmAsync(client, proposed)).RefusalCode);
        }

        string outbound = Directory.CreateDirectory(Path.Join(Root, "OUTBOUND", "PU", Dic)).FullName;
        File.WriteAllText(Path.Join(outbound, "INV-1.xml"), FileContractFixture.Invoice());
        // Polls until the engine has moved INV-1.xml somewhere under SENT, at any depth.
        await Until(() => Directory.Exists(Path.Join(Root, "SENT"))
            && Directory.GetFiles(Path.Join(Root, "SENT"), "INV-1.xml", SearchOption.AllDirectories).Length == 1);

        // Sends SIGINT, which is Ctrl+C, to the engine; kill returns 0 when the signal was
        // delivered.
        Assert.Equal(0, Syscall.kill(engine.Id, Signum.SIGINT));
        Assert.Equal(0, await ExitCodeAsync(engine));
    }

    [Fact]
    public async Task A_refused_start_writes_its_code_to_health_json_and_exits_non_zero()
    {
        // The config factory gives a plain http URL, so the start is refused before any service
        // work begins.
        int exit = await ServiceProgram.RunAsync([], Layout, () => ServiceBuildConfig.Create("http://127.0.0.1/", null, null, null, "1.0.0"));

        Assert.Equal(StartRefusal.TransientExitCode, exit);
        Assert.Contains($"\"{ServiceBuildConfig.UrlNotHttpsCode}\"", File.ReadAllText(Path.Join(DataRoot, "health.json")));
    }

    [Fact]
    public async Task The_seed_verb_creates_the_admin_group_with_the_installing_account_and_writes_access_json_naming_it()
    {
        const string installer = "S-1-5-21-1-2-3-1001";
        string[] args = [SeedAccessPolicyCommand.Verb, SeedAccessPolicyCommand.CreateGroupSwitch,
            SeedAccessPolicyCommand.AddMemberSwitch, installer, SeedAccessPolicyCommand.LanguageSwitch, "en"];

        // The config factory throws if it is called; the verb is expected to return ExitDone.
        Assert.Equal(SeedAccessPolicyCommand.ExitDone, await ServiceProgram.RunAsync(args, Layout, () => throw new InvalidOperationException()));

        // Reads back the accounts file the verb wrote, found through
        // WindowsFacilityStandIns.LocalAccountsPath for this layout.
        var accounts = new LocalAccountsFile(WindowsFacilityStandIns.LocalAccountsPath(Layout));
        string? group = accounts.FindRpManagedGroup(RpManagedGroupPurpose.Administrators);
        Assert.Equal([installer], accounts.MembersOf(group!));
        Assert.Equal(group, AccessPolicyStore.Parse(File.ReadAllBytes(Path.Join(DataRoot, "config", "access.json"))).Document!.AdminGroupSid);
    }

    [Fact]
    public async Task Access_administration_over_the_pipe_reads_and_changes_policy_accounts_folder_rights_and_autostart_through_the_stand_ins()
    {
        Directory.CreateDirectory(Root);
        Start();
        await using var client = await ConnectAsync();
        var current = (await client.GetSettingsAsync(None)).Settings;
        // Sets the root and one company with no keys, so the access calls below have a configured
        // root to work on.
        Assert.Null((await ConfirmAsync(client, await client.ProposeChangeAsync(new ProposeChangeRequest(current with
        {
            Root = Root, Companies = [SettingsFixture.Company(CompanyId, Dic)],
        }, []), None))).RefusalCode);

        var policy = await client.GetAccessPolicyAsync(None);
        // Before any change, no access.json exists and machine autostart is off.
        Assert.Equal((false, false), (policy.Policy.Exists, policy.MachineAutostart));
        Assert.Contains((await client.ListLocalAccountsAsync(None)).Accounts, a => a.Sid == LocalAccountsFile.AdministratorsSid);

        Assert.Null((await ConfirmAsync(client, await client.ProposeMachineAutostartAsync(new(true), None))).RefusalCode);
        var rights = await client.CheckFolderRightsAsync(new(), None);
        // The fix carries each folder's path and fingerprint from the check just made, plus an op
        // that creates the ERP users group.
        Assert.Null((await ConfirmAsync(client, await client.ProposeFolderRightsFixAsync(new(null,
            [new AccessGroupOp(AccessGroupOpKind.CreateErpUsersGroup)], [.. rights.Folders.Select(f => new FolderFingerprint(f.Path, f.Fingerprint))]), None))).RefusalCode);
        // Uses the policy fingerprint read before the changes above.
        Assert.Null((await ConfirmAsync(client, await client.ProposeAccessChangeAsync(new(
            new RpAccessV1 { WriteAccess = AccessWriteMode.Admins }, policy.Policy.Fingerprint), None))).RefusalCode);

        policy = await client.GetAccessPolicyAsync(None);
        Assert.Equal((AccessWriteMode.Admins, true), (policy.Policy.Document!.WriteAccess, policy.MachineAutostart));
        var accounts = new LocalAccountsFile(WindowsFacilityStandIns.LocalAccountsPath(Layout));
        string? erpUsers = accounts.FindRpManagedGroup(RpManagedGroupPurpose.ErpUsers);
        // The new ERP users group must appear in the root's DACL as recorded in
        // config/folder-acls.json.
        Assert.Contains(new FolderAclFile(Path.Join(DataRoot, "config", "folder-acls.json"), accounts).ReadDacl(Root)!, a => a.Sid == erpUsers);
    }

    [Fact]
    public async Task The_admin_bootstrap_helper_run_by_an_administrator_makes_it_the_member_of_a_new_rp_admin_group()
    {
        // The peer is an account of the stand-in's accounts file that is in Administrators; root is LocalSystem there.
        Directory.CreateDirectory(Path.Join(DataRoot, "config"));
        // One user, uid Nobody, who is a member of Administrators together with S-1-5-18.
        File.WriteAllText(WindowsFacilityStandIns.LocalAccountsPath(Layout), $$"""
            {"machineSid":"S-1-5-21-7-8-9","users":[{"sid":"S-1-5-21-7-8-9-{{Nobody}}","name":"HOST\\nobody","uid":{{Nobody}}}],
             "groups":[{"sid":"S-1-5-32-544","name":"BUILTIN\\Administrators","members":["S-1-5-18","S-1-5-21-7-8-9-{{Nobody}}"]}]}
            """);
        // 0b111_101_101 is mode 0755, so the helper running as uid Nobody can enter the folder
        // that holds the data root and the pipe socket.
        File.SetUnixFileMode(_temp, (UnixFileMode)0b111_101_101);
        Start();
        // Connecting and then disposing at once only waits until the engine's pipe is up before
        // the helper is run.
        await (await ConnectAsync()).DisposeAsync();

        // Runs as "setpriv --reuid=65534 --regid=65534 --clear-groups dotnet <dll> <verb>
        // add-self".
        var helper = Start(["--reuid=" + Nobody, "--regid=" + Nobody, "--clear-groups", "dotnet"], AdminBootstrapProtocol.Verb, "add-self");

        Assert.Equal(AdminBootstrapProtocol.ExitDone, await ExitCodeAsync(helper));
        var accounts = new LocalAccountsFile(WindowsFacilityStandIns.LocalAccountsPath(Layout));
        string? group = accounts.FindRpManagedGroup(RpManagedGroupPurpose.Administrators);
        Assert.Equal(["S-1-5-21-7-8-9-" + Nobody], accounts.MembersOf(group!));
        Assert.Contains(group!, File.ReadAllText(Path.Join(DataRoot, "config", "access.json")));
    }

    /// <summary>The built service program as a child process (under setpriv when <paramref name="setpriv"/> is given).</summary>
    private Process Start(params string[] args) => Start(null, args);

    private Process Start(string[]? setpriv, params string[] args)
    {
        // With setpriv the program is setpriv, and its arguments end in "dotnet"; otherwise dotnet
        // itself runs the dll.
        var info = new ProcessStartInfo(setpriv is null ? "dotnet" : "setpriv")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Argument order: the setpriv arguments, if any, then the service dll path, then the
        // caller's arguments.
        foreach (string arg in (setpriv ?? []).Append(Path.Join(AppContext.BaseDirectory, "service", "Lanmedor.Service.Windows.dll")).Concat(args))
            info.ArgumentList.Add(arg);
        // The pipe socket is created under TMPDIR, and ConnectAsync looks for it there.
        info.Environment["TMPDIR"] = _temp;
        info.Environment[ServiceProgram.DataRootVariable] = DataRoot;
        var process = Process.Start(info)!;
        _started.Add(process);
        // Lines arrive on other threads, so Append takes a lock on _output.
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private void Append(string? line)
    {
        lock (_output)
            _output.AppendLine(line);
    }

    /// <summary>The engine's pipe: its socket under the child's temp folder.</summary>
    private async Task<IpcClient> ConnectAsync()
    {
        // .NET on Unix backs a named pipe with a CoreFxPipe_-prefixed socket in the temp folder.
        string socket = Path.Join(_temp, "CoreFxPipe_" + IpcContract.PipeName);
        // Stops waiting if the first child exits, so a failed start fails in ConnectAsync and not
        // after the Until timeout.
        await Until(() => File.Exists(socket) || _started[0].HasExited);
        return await IpcClient.ConnectAsync(socket, TimeSpan.FromSeconds(10), None);
    }

    private static Task<ConfirmChangeResult> ConfirmAsync(IpcClient client, ProposeChangeResult proposed)
    {
        // A missing proposal fails with the refusal code as the message.
        Assert.True(proposed.Proposal is not null, proposed.RefusalCode);
        return client.ConfirmChangeAsync(new ConfirmChangeRequest(proposed.Proposal.ChangeId, proposed.Proposal.SummaryHash), None);
    }

    private static async Task<int> ExitCodeAsync(Process process)
    {
        // A child still running after 60 seconds makes WaitForExitAsync throw
        // OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return process.ExitCode;
    }

    private async Task Until(Func<bool> done)
    {
        // Waits at least 600 × 100 ms, about 60 seconds, before the assertion fails.
        for (int i = 0; !done(); i++)
        {
            Assert.True(i < 600, "not reached in time:\n" + _output);
            await Task.Delay(100);
        }
    }
}
