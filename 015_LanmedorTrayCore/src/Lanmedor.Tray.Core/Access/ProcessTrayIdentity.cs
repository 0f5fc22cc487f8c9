namespace Lanmedor.Tray.Core.Access;

using System;
using System.IO;

/// <summary>The identity of the running process, as the directory compares it to each result.</summary>
public sealed class ProcessTrayIdentity : ITrayIdentity
{
    public static readonly ProcessTrayIdentity Instance = new();

    private ProcessTrayIdentity()
    {
    }

    public string AccountName => $@"{Environment.UserDomainName}\{Environment.UserName}";

    public string ComputerName => Environment.MachineName;

    public string TrayExecutablePath =>
        Environment.ProcessPath ?? Path.Join(AppContext.BaseDirectory, "WELVIVEL.ResidentAgent.Tray.exe");
}
