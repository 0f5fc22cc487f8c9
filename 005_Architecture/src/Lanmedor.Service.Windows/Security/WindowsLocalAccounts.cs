using System.Runtime.InteropServices;
using System.Security.Principal;
using Lanmedor.Core;
using Lanmedor.Service.Windows.Native;

namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// Local users and groups on the machine, through the Win32 directory:
/// <see cref="AccountLookup"/> for names, and <c>NetLocalGroup*</c> for
/// membership.
/// </summary>
/// <remarks>
/// <para>
/// Only normal user accounts are listed, and disabled ones are left out.
/// </para>
/// <para>
/// Membership is edited only on an RP-managed group: every add/remove
/// first re-reads the group's comment and refuses unless it carries the
/// managed marker, so a misrouted request can never touch
/// <c>Administrators</c>.
/// </para>
/// </remarks>
public sealed class WindowsLocalAccounts : ILocalAccounts
{
    /// <summary>The closed vocabulary's only fixed code.</summary>
    public const string FailedCode = "local_group_failed";

    /// <inheritdoc />
    /// <remarks>
    /// Users then groups, alphabetically under each heading. Disabled users
    /// are not listed.
    /// </remarks>
    public IReadOnlyList<LocalAccount> List()
    {
        List<LocalAccount> accounts = [];
        accounts.AddRange(Users());
        accounts.AddRange(Groups());
        return
        [
            .. accounts
                .OrderBy(a => a.Kind)
                .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
        ];
    }

    /// <inheritdoc />
    public string? ResolveName(string sid) => Lookup(sid)?.Name;

    /// <inheritdoc />
    public bool IsGroup(string sid)
    {
        return Lookup(sid)?.Use switch
        {
            (int)SidNameUse.SidTypeGroup
            or (int)SidNameUse.SidTypeWellKnownGroup
            or (int)SidNameUse.SidTypeAlias => true,
            _ => false,
        };
    }

    /// <inheritdoc />
    public bool IsRpManagedGroup(string groupSid)
    {
        var name = LocalGroupName(groupSid);
        return name != null
               && RpManagedGroups.IsRpManagedComment(Comment(name));
    }

    /// <inheritdoc />
    public IReadOnlyList<string>? MembersOf(string groupSid)
    {
        var name = LocalGroupName(groupSid);
        if (name == null)
        {
            return null;
        }

        List<string> sids = [];
        nint resume = 0;
        int status;
        do
        {
            status = NetApi32.NetLocalGroupGetMembers(
                null, name, 0, out var buffer, NetApi32.MaxPreferredLength,
                out var entries, out _, ref resume);
            try
            {
                if (status != NetApi32.NoError && status != NetApi32.MoreData)
                {
                    return null;
                }

                var size = Marshal.SizeOf<NetApi32.LocalGroupMembersInfo0>();
                for (var i = 0; i < entries; i++)
                {
                    var member = Marshal.PtrToStructure<NetApi32.LocalGroupMembersInfo0>(
                        buffer + (i * size));
                    sids.Add(new SecurityIdentifier(member.Sid).Value);
                }
            }
            finally
            {
                if (buffer != 0)
                {
                    NetApi32.NetApiBufferFree(buffer);
                }
            }
        } while (status == NetApi32.MoreData);

        return sids;
    }

    /// <inheritdoc />
    public string? FindRpManagedGroup(RpManagedGroupPurpose purpose)
    {
        foreach (var (name, comment) in GroupInfos())
        {
            if (RpManagedGroups.PurposeOf(comment) == purpose)
            {
                return SidOf(name);
            }
        }

        return null;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Idempotent against the marker, not the name: an existing
    /// RP-managed group of the <b>right purpose</b> is reused even if it
    /// was renamed. The group is created with no members — nobody is a
    /// fulfiller until the operator adds them.
    /// </remarks>
    public string CreateRpManagedGroup(RpManagedGroupPurpose purpose, bool slovakName)
    {
        var existing = FindRpManagedGroup(purpose);
        if (existing != null)
        {
            return existing;
        }

        var name = RpManagedGroups.Name(purpose, slovakName);
        var namePtr = Marshal.StringToHGlobalUni(name);
        var commentPtr = Marshal.StringToHGlobalUni(RpManagedGroups.Comment(purpose));
        try
        {
            var info = new NetApi32.LocalGroupInfo1
            {
                Name = namePtr,
                Comment = commentPtr,
            };
            var status = NetApi32.NetLocalGroupAdd(
                null, NetApi32.InfoLevel1, ref info, out _);
            if (status == NetApi32.ErrorAliasExists
                || status == NetApi32.ErrorGroupExists)
            {
                throw new LocalAccountsException(FailedCode);
            }

            if (status != NetApi32.NoError)
            {
                throw new LocalAccountsException(FailedCode)
                {
                    NativeStatus = status,
                };
            }
        }
        finally
        {
            Marshal.FreeHGlobal(namePtr);
            Marshal.FreeHGlobal(commentPtr);
        }

        return SidOf(name) ?? throw new LocalAccountsException(FailedCode);
    }

    /// <inheritdoc />
    public void AddMember(string groupSid, string memberSid) =>
        ChangeMember(groupSid, memberSid, add: true);

    /// <inheritdoc />
    public void RemoveMember(string groupSid, string memberSid) =>
        ChangeMember(groupSid, memberSid, add: false);

    /// <inheritdoc />
    public bool IsDomainJoined => JoinedDomain() != null;

    /// <inheritdoc />
    public string? ComputerAccountName
    {
        get
        {
            var domain = JoinedDomain();
            return domain == null ? null : $@"{domain}\{Environment.MachineName}$";
        }
    }

    private static void ChangeMember(string groupSid, string memberSid, bool add)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupSid);
        ArgumentException.ThrowIfNullOrWhiteSpace(memberSid);

        // Only an RP-managed group takes edits — the marker check is
        // enforced here rather than in every caller.
        var name = LocalGroupName(groupSid);
        if (name == null || !RpManagedGroups.IsRpManagedComment(Comment(name)))
        {
            throw new LocalAccountsException(FailedCode);
        }

        SecurityIdentifier subject;
        try
        {
            subject = new SecurityIdentifier(memberSid);
        }
        catch (ArgumentException)
        {
            throw new LocalAccountsException(FailedCode);
        }

        var sidBytes = new byte[subject.BinaryLength];
        subject.GetBinaryForm(sidBytes, 0);
        var pin = GCHandle.Alloc(sidBytes, GCHandleType.Pinned);
        try
        {
            var member = new NetApi32.LocalGroupMembersInfo0
            {
                Sid = pin.AddrOfPinnedObject(),
            };
            var status = add
                ? NetApi32.NetLocalGroupAddMembers(
                    null, name, NetApi32.InfoLevel0, ref member, 1)
                : NetApi32.NetLocalGroupDelMembers(
                    null, name, NetApi32.InfoLevel0, ref member, 1);

            // Adding an existing member / removing an absent one is not a
            // failure.
            var alreadyDone = add
                ? NetApi32.ErrorMemberInAlias
                : NetApi32.ErrorMemberNotInAlias;
            if (status != NetApi32.NoError && status != alreadyDone)
            {
                throw new LocalAccountsException(FailedCode)
                {
                    NativeStatus = status,
                };
            }
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// The bare local group name behind a SID, or <see langword="null"/>
    /// when the SID names anything but a local group.
    /// </summary>
    private static string? LocalGroupName(string sid)
    {
        var hit = Lookup(sid);
        if (hit is not { Use: (int)SidNameUse.SidTypeAlias })
        {
            return null;
        }

        // "DOMAIN\Name" for an alias is still its (single) local group —
        // the machine group surface is bare names.
        return hit.Value.Name[(hit.Value.Name.LastIndexOf('\\') + 1)..];
    }

    /// <summary>The account behind a SID, through <c>LookupAccountSidW</c>.</summary>
    private static (string Name, int Use)? Lookup(string sid)
    {
        SecurityIdentifier isid;
        try
        {
            isid = new SecurityIdentifier(sid);
        }
        catch (ArgumentException)
        {
            return null;
        }

        var sidBytes = new byte[isid.BinaryLength];
        isid.GetBinaryForm(sidBytes, 0);
        uint nameLen = 0;
        uint domainLen = 0;
        AccountLookup.LookupAccountSid(
            null, sidBytes, null, ref nameLen, null, ref domainLen, out _);
        if (nameLen == 0)
        {
            return null;
        }

        var name = new char[nameLen];
        var domain = new char[Math.Max(domainLen, 1)];
        return AccountLookup.LookupAccountSid(
            null, sidBytes, name, ref nameLen, domain, ref domainLen, out var use)
            ? ((domainLen == 0
                    ? new string(name, 0, (int)nameLen)
                    : $@"{new string(domain, 0, (int)domainLen)}\{new string(name, 0, (int)nameLen)}"),
                use)
            : null;
    }

    /// <summary>The SID of a bare account name on this machine, or <see langword="null"/>.</summary>
    public static string? SidOf(string accountName)
    {
        uint sidLen = 0;
        uint domainLen = 0;
        AccountLookup.LookupAccountName(
            Environment.MachineName, accountName, null, ref sidLen,
            null, ref domainLen, out _);
        if (sidLen == 0)
        {
            return null;
        }

        var sid = new byte[sidLen];
        var domain = new char[Math.Max(domainLen, 1)];
        return AccountLookup.LookupAccountName(
                Environment.MachineName, accountName, sid, ref sidLen,
                domain, ref domainLen, out _)
            ? new SecurityIdentifier(sid, 0).Value
            : null;
    }

    /// <summary>
    /// A local group's comment, read fresh — the gate's truth source. An
    /// edit driven by a cached value could edit a group repurposed since it
    /// was rendered.
    /// </summary>
    private static string? Comment(string groupName)
    {
        var status = NetApi32.NetLocalGroupGetInfo(
            null, groupName, NetApi32.InfoLevel1, out var buffer);
        try
        {
            return status == NetApi32.NoError && buffer != 0
                ? Marshal.PtrToStringUni(
                    Marshal.PtrToStructure<NetApi32.LocalGroupInfo1>(buffer).Comment)
                : null;
        }
        finally
        {
            if (buffer != 0)
            {
                NetApi32.NetApiBufferFree(buffer);
            }
        }
    }

    /// <summary>Every local group's name and comment, one enumeration.</summary>
    private static List<(string Name, string? Comment)> GroupInfos()
    {
        List<(string, string?)> groups = [];
        nint resume = 0;
        int status;
        do
        {
            status = NetApi32.NetLocalGroupEnum(
                null, NetApi32.InfoLevel1, out var buffer, NetApi32.MaxPreferredLength,
                out var entries, out _, ref resume);
            try
            {
                if (status != NetApi32.NoError && status != NetApi32.MoreData)
                {
                    break;
                }

                var size = Marshal.SizeOf<NetApi32.LocalGroupInfo1>();
                for (var i = 0; i < entries; i++)
                {
                    var group = Marshal.PtrToStructure<NetApi32.LocalGroupInfo1>(buffer + (i * size));
                    var name = Marshal.PtrToStringUni(group.Name);
                    if (name != null)
                    {
                        groups.Add((name, Marshal.PtrToStringUni(group.Comment)));
                    }
                }
            }
            finally
            {
                if (buffer != 0)
                {
                    NetApi32.NetApiBufferFree(buffer);
                }
            }
        } while (status == NetApi32.MoreData);

        return groups;
    }

    /// <summary>Every local group, marker-resolved.</summary>
    private IEnumerable<LocalAccount> Groups()
    {
        foreach (var (name, comment) in GroupInfos())
        {
            var sid = SidOf(name);
            if (sid == null)
            {
                continue;
            }

            yield return new LocalAccount(
                sid, ResolveName(sid) ?? name, null, LocalAccountKind.Group,
                MembersOf(sid)?.Count, RpManagedGroups.IsRpManagedComment(comment));
        }
    }

    /// <summary>The active local users.</summary>
    private static List<LocalAccount> Users()
    {
        List<LocalAccount> users = [];
        nint resume = 0;
        int status;
        do
        {
            status = NetApi32.NetUserEnum(
                null, NetApi32.InfoLevel20, NetApi32.FilterNormalAccount,
                out var buffer, NetApi32.MaxPreferredLength, out var entries, out _, ref resume);
            try
            {
                if (status != NetApi32.NoError && status != NetApi32.MoreData)
                {
                    break;
                }

                var size = Marshal.SizeOf<NetApi32.UserInfo20>();
                for (var i = 0; i < entries; i++)
                {
                    var user = Marshal.PtrToStructure<NetApi32.UserInfo20>(buffer + (i * size));
                    if ((user.Flags & NetApi32.UserAccountDisabled) != 0)
                    {
                        continue;
                    }

                    var name = Marshal.PtrToStringUni(user.Name);
                    if (name == null)
                    {
                        continue;
                    }

                    var qualified = $@"{Environment.MachineName}\{name}";
                    var sid = SidOf(name);
                    if (sid == null)
                    {
                        continue;
                    }

                    var full = Marshal.PtrToStringUni(user.FullName);
                    users.Add(new LocalAccount(
                        sid, qualified, string.IsNullOrWhiteSpace(full) ? null : full,
                        LocalAccountKind.User, null, false));
                }
            }
            finally
            {
                if (buffer != 0)
                {
                    NetApi32.NetApiBufferFree(buffer);
                }
            }
        } while (status == NetApi32.MoreData);

        return users;
    }

    /// <summary>
    /// This machine's joined domain, or <see langword="null"/> on a
    /// workgroup machine.
    /// </summary>
    private static string? JoinedDomain()
    {
        var status = NetApi32.NetGetJoinInformation(null, out var buffer, out var status2);
        try
        {
            return status == NetApi32.NoError && status2 == NetApi32.NetSetupDomainName
                ? Marshal.PtrToStringUni(buffer)
                : null;
        }
        finally
        {
            if (buffer != 0)
            {
                NetApi32.NetApiBufferFree(buffer);
            }
        }
    }
}
