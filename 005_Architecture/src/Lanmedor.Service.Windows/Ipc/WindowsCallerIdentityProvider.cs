using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Lanmedor.Ipc;
using Lanmedor.Service.Windows.Native;

namespace Lanmedor.Service.Windows.Ipc;

/// <summary>
/// The pipe client's own identity, read from its token while the server impersonates it: the
/// user SID, the enabled non-deny-only group SIDs, the session, and whether the caller is an
/// administrator whose token was filtered (Administrators present only as deny-only).
/// </summary>
/// <remarks>
/// Impersonation needs a frame already read from the pipe; the connection reads the principal
/// on its first frame. A token that cannot be read throws, and the connection then runs with no
/// identity.
/// </remarks>
public sealed class WindowsCallerIdentityProvider : ICallerIdentityProvider
{
    /// <inheritdoc />
    public CallerPrincipal GetCallerPrincipal(NamedPipeServerStream connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        CallerPrincipal? principal = null;
        // Inside RunAsClient the thread carries the client's token, so GetCurrent yields the
        // caller rather than the service.
        connection.RunAsClient(() =>
        {
            // Query access is all that reading the user, groups and session needs.
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            principal = Read(identity);
        });

        return principal ?? throw new InvalidOperationException("The pipe client's token could not be read.");
    }

    private static CallerPrincipal Read(WindowsIdentity identity)
    {
        var user = identity.User?.Value
            ?? throw new InvalidOperationException("The pipe client's token has no user.");
        // The groups are read once and serve both the enabled list and the deny-only
        // Administrators check.
        var groups = Groups(identity.AccessToken);

        return new CallerPrincipal(user, identity.Name, TokenGroups.Enabled(groups), SessionId(identity.AccessToken))
        {
            FilteredAdministrator = TokenGroups.HasDenyOnly(groups, AccessPolicyAuthorization.BuiltinAdministratorsSid),
        };
    }

    /// <summary>The token's groups with their attributes, from <c>TOKEN_GROUPS</c>.</summary>
    private static List<(string Sid, uint Attributes)> Groups(SafeAccessTokenHandle token)
    {
        // This sizing call is expected to fail, and only the length it reports is used. A zero
        // length refuses.
        Advapi32.GetTokenInformation(token, Advapi32.TokenGroups, IntPtr.Zero, 0, out var length);
        if (length <= 0)
        {
            throw new InvalidOperationException("The pipe client's token groups could not be read.");
        }

        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!Advapi32.GetTokenInformation(token, Advapi32.TokenGroups, buffer, length, out _))
            {
                throw new InvalidOperationException("The pipe client's token groups could not be read.");
            }

            // TOKEN_GROUPS: a DWORD count, then SID_AND_ATTRIBUTES { PSID, DWORD } entries aligned
            // to a pointer.
            var count = Marshal.ReadInt32(buffer);
            // The count is padded to pointer alignment, so entries start at IntPtr.Size. On 64-bit
            // they start at 8, each is 16 bytes, and the attributes sit at offset 8.
            var entrySize = IntPtr.Size * 2;
            List<(string, uint)> groups = new(count);
            for (var i = 0; i < count; i++)
            {
                var entry = buffer + IntPtr.Size + (i * entrySize);
                var sid = new SecurityIdentifier(Marshal.ReadIntPtr(entry)).Value;
                // The unchecked cast keeps attribute words with the top bit set intact.
                groups.Add((sid, unchecked((uint)Marshal.ReadInt32(entry, IntPtr.Size))));
            }

            return groups;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// A session that cannot be read yields null rather than failing the whole principal.
    /// </summary>
    private static int? SessionId(SafeAccessTokenHandle token)
    {
        // TokenSessionId is a single DWORD.
        var buffer = Marshal.AllocHGlobal(4);
        try
        {
            return Advapi32.GetTokenInformation(token, Advapi32.TokenSessionId, buffer, 4, out _)
                ? Marshal.ReadInt32(buffer)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
