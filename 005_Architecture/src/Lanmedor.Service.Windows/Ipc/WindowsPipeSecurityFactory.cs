/*
 * Creates the service's named pipe server streams with an explicit security descriptor.
 * CreateServerStream combines the options from ServerOptions with the DACL from CreatePipeSecurity
 * and passes both to NamedPipeServerStreamAcl.Create. The well-known SIDs are built once as static
 * fields.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Lanmedor.Ipc;

namespace Lanmedor.Service.Windows.Ipc;

/// <summary>
/// The Windows pipe discretion: SYSTEM has full control, interactive users may read and write,
/// and the network is shut off by an explicit denial ahead of any allow. The DACL is protected,
/// so nothing is inherited.
/// </summary>
public sealed class WindowsPipeSecurityFactory : IPipeSecurityFactory
{
    public NamedPipeServerStream CreateServerStream(string pipeName, int maxInstances, bool firstInstance)
    {
        ArgumentException.ThrowIfNullOrEmpty(pipeName);

        // Buffer sizes of zero leave the sizing to the system. HandleInheritability.None keeps the
        // pipe handle out of child processes.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            maxInstances,
            PipeTransmissionMode.Byte,
            ServerOptions(firstInstance),
            inBufferSize: 0,
            outBufferSize: 0,
            CreatePipeSecurity(),
            HandleInheritability.None);
    }

    public static PipeOptions ServerOptions(bool firstInstance)
    {
        // FirstPipeInstance makes creation fail if a pipe of that name already exists. That is why
        // only the first instance sets it.
        return firstInstance ? PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance : PipeOptions.Asynchronous;
    }

    public static PipeSecurity CreatePipeSecurity()
    {
        var security = new PipeSecurity();
        // Protection also discards any inherited entries rather than copying them in.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        security.AddAccessRule(new PipeAccessRule(Network, PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(LocalSystem, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Interactive users may read, write and query the pipe. They get neither ChangePermissions
        // nor TakeOwnership, so they cannot rewrite this DACL.
        security.AddAccessRule(new PipeAccessRule(Interactive,
            PipeAccessRights.ReadData
            | PipeAccessRights.WriteData
            | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions
            | PipeAccessRights.Synchronize,
            AccessControlType.Allow));

        return security;
    }

    public static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, domainSid: null);

    public static readonly SecurityIdentifier Interactive =
        new(WellKnownSidType.InteractiveSid, domainSid: null);

    public static readonly SecurityIdentifier Network =
        new(WellKnownSidType.NetworkSid, domainSid: null);
}
