using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Lanmedor.Ipc;
using Microsoft.Win32.SafeHandles;

namespace Lanmedor.Tray.Ipc;

/// <summary>
/// Proves that the server end of the control pipe is this installation's own service before a key or
/// the caller's capabilities go over it: the pipe server's process id, the service-control manager's
/// record of the service (process id, account, binary) and the server process's token and image are
/// read here and judged by <see cref="PipeServerTrustRule"/>. Anything that cannot be read counts
/// against trust, except the token and image, which the rule treats as unreadable.
/// </summary>
internal sealed partial class WindowsPipeServerVerifier : IPipeServerVerifier
{
    /// <summary>The service's name in the service-control manager.</summary>
    public const string ServiceName = "WELVIVEL.ResidentAgent";

    /// <summary>The service's executable, as the service project builds it.</summary>
    public const string ServiceExeName = "Lanmedor.Service.Windows.exe";

    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int ScStatusProcessInfo = 0;
    private const int ErrorInsufficientBuffer = 122;

    private WindowsPipeServerVerifier(string installRoot)
    {
        InstallRoot = installRoot;
    }

    /// <summary>The installation's root folder: the tray sits in its own folder beside the service's.</summary>
    public string InstallRoot { get; }

    /// <summary>The verifier for the tray running from its installed folder.</summary>
    public static WindowsPipeServerVerifier ForInstalledTray()
    {
        // Falls back to the app's base folder when the process path is unknown. For example, a
        // tray at C:\App\Tray\Lanmedor.Tray.exe gives C:\App\Tray.
        string trayDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        // Trimming the trailing separator first matters because GetDirectoryName of "C:\App\Tray\"
        // would return C:\App\Tray itself instead of its parent C:\App.
        string root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(trayDirectory))) ?? trayDirectory;
        return new WindowsPipeServerVerifier(root);
    }

    public PipeServerVerdict Verify(NamedPipeClientStream connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // No server process id or no service record means there is nothing to compare against, so
        // the answer is untrusted before the server process is even opened.
        if (!GetNamedPipeServerProcessId(connection.SafePipeHandle, out uint serverProcessId)
            || QueryService() is not { } service)
        {
            return PipeServerVerdict.Untrusted;
        }

        // Nulls from here are not a refusal on their own; the rule decides how an unreadable token
        // or image weighs.
        ReadProcess(serverProcessId, out string? userSid, out string? imagePath);
        var facts = new PipeServerFacts(serverProcessId, service.ProcessId, service.Account, service.BinaryPath, userSid, imagePath);
        return PipeServerTrustRule.Evaluate(facts, InstallRoot, ServiceExeName);
    }

    /// <summary>
    /// The service's executable as the service-control manager records it, when it is the installed
    /// service executable under <see cref="InstallRoot"/>; null otherwise.
    /// </summary>
    public string? InstalledServicePath()
    {
        // The recorded binary path may be quoted, so it is unquoted before the install-folder
        // check. An unqueryable service yields null here.
        string? path = PipeServerTrustRule.Unquote(QueryService()?.BinaryPath);
        return PipeServerTrustRule.IsInstalledServiceExe(path, InstallRoot, ServiceExeName) ? path : null;
    }

    /// <summary>The service's running process id, start account and binary path, or null when the service can't be queried.</summary>
    private static ServiceRecord? QueryService()
    {
        // Only connect and query rights are requested, none that could change the service.
        nint manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == 0)
        {
            return null;
        }

        try
        {
            nint service = OpenServiceW(manager, ServiceName, ServiceQueryConfig | ServiceQueryStatus);
            if (service == 0)
            {
                return null;
            }

            try
            {
                // The status block is where the service's current process id comes from; the
                // config holds no process id.
                if (!QueryServiceStatusEx(service, ScStatusProcessInfo, out ServiceStatusProcess status, Marshal.SizeOf<ServiceStatusProcess>(), out _))
                {
                    return null;
                }

                // This size probe must fail with ERROR_INSUFFICIENT_BUFFER and a positive size.
                // Any other outcome, including an unexpected success, yields no record.
                QueryServiceConfigW(service, 0, 0, out int needed);
                if (Marshal.GetLastPInvokeError() != ErrorInsufficientBuffer || needed <= 0)
                {
                    return null;
                }

                // The buffer holds the structure and the strings its pointers refer to. Both
                // strings are copied out before the buffer is freed below.
                nint buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!QueryServiceConfigW(service, buffer, needed, out _))
                    {
                        return null;
                    }

                    var config = Marshal.PtrToStructure<ServiceConfig>(buffer);
                    return new ServiceRecord(status.ProcessId, Marshal.PtrToStringUni(config.ServiceStartName), Marshal.PtrToStringUni(config.BinaryPathName));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                // The service handle is closed before the manager handle that opened it.
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>The process's user SID and image path; each null when it can't be read.</summary>
    private static void ReadProcess(uint processId, out string? userSid, out string? imagePath)
    {
        userSid = null;
        imagePath = null;
        // Limited-information access is the least that both the image-name query and the token
        // query need.
        nint process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == 0)
        {
            return;
        }

        try
        {
            // A path longer than 1024 characters makes the call fail and leaves imagePath null. On
            // success, length comes back as the characters written.
            char[] path = new char[1024];
            int length = path.Length;
            if (QueryFullProcessImageNameW(process, 0, path, ref length))
            {
                imagePath = new string(path, 0, length);
            }

            if (OpenProcessToken(process, TokenQuery, out nint token))
            {
                try
                {
                    // The identity is disposed and the raw token handle is still closed by this
                    // method.
                    using var identity = new WindowsIdentity(token);
                    userSid = identity.User?.Value;
                }
                finally
                {
                    CloseHandle(token);
                }
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private sealed record ServiceRecord(uint ProcessId, string? Account, string? BinaryPath);

    /// <summary>SERVICE_STATUS_PROCESS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        /// <summary>
        /// Every field stays, in native order, so that ProcessId is read at its native offset.
        /// </summary>
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    /// <summary>QUERY_SERVICE_CONFIGW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceConfig
    {
        /// <summary>
        /// The nint fields are pointers into the same buffer the structure was read from, valid
        /// only until that buffer is freed.
        /// </summary>
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        public nint BinaryPathName;
        public nint LoadOrderGroup;
        public uint TagId;
        public nint Dependencies;
        public nint ServiceStartName;
        public nint DisplayName;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint OpenServiceW(nint manager, string serviceName, uint desiredAccess);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryServiceStatusEx(nint service, int infoLevel, out ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryServiceConfigW(nint service, nint config, int bufferSize, out int bytesNeeded);

    /// <summary>
    /// No last-error is captured, and the result is ignored: a failed close changes no verdict.
    /// </summary>
    [LibraryImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseServiceHandle(nint handle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] exeName, ref int size);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);
}
