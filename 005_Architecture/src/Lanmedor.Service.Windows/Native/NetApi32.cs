/*
 * Declares the netapi32 calls and records for listing local users and local groups, reading and
 * changing group membership, creating a local group and reading the machine's domain join. The
 * listing calls page through results with a resume handle that starts at zero and is passed back
 * unchanged for as long as MoreData is returned. Each call hands back a system-allocated buffer
 * that is released with NetApiBufferFree. Status codes come back as the return value rather than
 * through the last-error slot, so none of these imports set SetLastError.
 */
using System.Runtime.InteropServices;

namespace Lanmedor.Service.Windows.Native;

/// <summary>netapi32: the local users and groups of this machine, and its domain join.</summary>
internal static class NetApi32
{
    /// <summary><c>NERR_Success</c>.</summary>
    public const int NoError = 0;

    /// <summary><c>ERROR_MORE_DATA</c>: another page follows under the resume handle.</summary>
    public const int MoreData = 234;

    /// <summary><c>ERROR_MEMBER_NOT_IN_ALIAS</c>.</summary>
    public const int ErrorMemberNotInAlias = 1377;

    /// <summary><c>ERROR_MEMBER_IN_ALIAS</c>.</summary>
    public const int ErrorMemberInAlias = 1378;

    /// <summary><c>ERROR_ALIAS_EXISTS</c>.</summary>
    public const int ErrorAliasExists = 1379;

    /// <summary><c>NERR_GroupExists</c>.</summary>
    public const int ErrorGroupExists = 2223;

    /// <summary><c>MAX_PREFERRED_LENGTH</c>: the whole answer in one buffer.</summary>
    public const int MaxPreferredLength = -1;

    /// <summary>
    /// The level picks the record a call reads or writes: 0 for LocalGroupMembersInfo0 in the
    /// member calls, 1 for LocalGroupInfo1, and 20 for UserInfo20.
    /// </summary>
    public const int InfoLevel0 = 0;
    public const int InfoLevel1 = 1;
    public const int InfoLevel20 = 20;

    /// <summary><c>FILTER_NORMAL_ACCOUNT</c>.</summary>
    public const int FilterNormalAccount = 2;

    /// <summary><c>UF_ACCOUNTDISABLE</c>.</summary>
    public const uint UserAccountDisabled = 0x0002;

    /// <summary><c>NetSetupDomainName</c> of <c>NETSETUP_JOIN_STATUS</c>.</summary>
    public const int NetSetupDomainName = 3;

    /// <summary><c>LOCALGROUP_INFO_1</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LocalGroupInfo1
    {
        /// <summary>
        /// Pointers to UTF-16 strings inside the system buffer. They stay valid only until that
        /// buffer is freed, so the text must be copied out before NetApiBufferFree.
        /// </summary>
        public nint Name;
        public nint Comment;
    }

    /// <summary><c>LOCALGROUP_MEMBERS_INFO_0</c>: the member's binary SID.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LocalGroupMembersInfo0
    {
        /// <summary>
        /// Points at a binary SID. When adding or removing members, the SID's memory must stay
        /// valid for the whole call.
        /// </summary>
        public nint Sid;
    }

    /// <summary><c>USER_INFO_20</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UserInfo20
    {
        public nint Name;
        public nint FullName;
        public nint Comment;
        /// <summary>
        /// A set of bits: UserAccountDisabled (0x0002) set here means the account is disabled.
        /// </summary>
        public uint Flags;
        public uint UserId;
    }

    /// <summary>
    /// FilterNormalAccount limits the list to ordinary user accounts. Even with MaxPreferredLength,
    /// MoreData still means another call with the same resume handle.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetUserEnum(
        string? serverName,
        int level,
        int filter,
        out nint buffer,
        int preferredMaximumLength,
        out int entriesRead,
        out int totalEntries,
        ref nint resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetLocalGroupEnum(
        string? serverName,
        int level,
        out nint buffer,
        int preferredMaximumLength,
        out int entriesRead,
        out int totalEntries,
        ref nint resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetLocalGroupGetInfo(string? serverName, string groupName, int level, out nint buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetLocalGroupGetMembers(
        string? serverName,
        string groupName,
        int level,
        out nint buffer,
        int preferredMaximumLength,
        out int entriesRead,
        out int totalEntries,
        ref nint resumeHandle);

    /// <summary>
    /// Creating a group that already exists returns ErrorAliasExists or ErrorGroupExists rather
    /// than success, which a caller can treat as already done.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetLocalGroupAdd(string? serverName, int level, ref LocalGroupInfo1 buffer, out int parameterError);

    /// <summary>
    /// Adding an account that is already a member returns ErrorMemberInAlias.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetLocalGroupAddMembers(
        string? serverName,
        string groupName,
        int level,
        ref LocalGroupMembersInfo0 buffer,
        int totalEntries);

    /// <summary>
    /// Removing an account that is not a member returns ErrorMemberNotInAlias.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetLocalGroupDelMembers(
        string? serverName,
        string groupName,
        int level,
        ref LocalGroupMembersInfo0 buffer,
        int totalEntries);

    /// <summary>
    /// The name buffer is system-allocated and freed with NetApiBufferFree. A joinStatus equal to
    /// NetSetupDomainName means the machine is joined to a domain, and the buffer then holds that
    /// domain's name.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetGetJoinInformation(string? serverName, out nint nameBuffer, out int joinStatus);

    [DllImport("netapi32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int NetApiBufferFree(nint buffer);
}
