// Stand-in for the pipe caller's Windows identity (Lanmedor.Service.Windows
// WindowsCallerIdentityProvider, which reads the client's token) on a machine without tokens: the
// user at the other end of the pipe's Unix socket, as the SID the local-accounts file gives its
// uid, with the file's groups that list that SID as its enabled groups. There is no split token
// here, so a member of the Administrators group is an elevated one.
using System.IO.Pipes;
using Lanmedor.Ipc;
using Mono.Unix;

namespace WindowsFacilities;

/// <summary>The pipe client as a <see cref="CallerPrincipal"/> of <see cref="LocalAccountsFile"/>; no session.</summary>
public sealed class UnixPeerIdentityProvider : ICallerIdentityProvider
{
    private readonly LocalAccountsFile _accounts;

    public UnixPeerIdentityProvider(LocalAccountsFile accounts)
    {
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
    }

    /// <remarks>The peer's user is read from the socket; a peer that cannot be read throws, and the
    /// connection then runs with no identity.</remarks>
    public CallerPrincipal GetCallerPrincipal(NamedPipeServerStream connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var user = new UnixUserInfo(connection.GetImpersonationUserName());
        var sid = _accounts.SidOfUid(user.UserId);
        return new CallerPrincipal(sid, _accounts.ResolveName(sid) ?? user.UserName, _accounts.GroupsOf(sid), sessionId: null);
    }
}
