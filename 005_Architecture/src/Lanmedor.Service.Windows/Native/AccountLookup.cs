using System.Runtime.InteropServices;

namespace Lanmedor.Service.Windows.Native;

/// <summary>
/// SID and account name lookups (<c>LookupAccountSidW</c>, <c>LookupAccountNameW</c>). A first
/// call with no buffers reports the sizes the second call needs.
/// </summary>
internal static class AccountLookup
{
    /// <param name="use">The <see cref="SidNameUse"/> of the account, as its number.</param>
    [DllImport("advapi32.dll", EntryPoint = "LookupAccountSidW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool LookupAccountSid(
        string? systemName,
        byte[] sid,
        [Out] char[]? name,
        ref uint nameLength,
        [Out] char[]? domainName,
        ref uint domainNameLength,
        out int use);

    /// <param name="use">The <see cref="SidNameUse"/> of the account, as its number.</param>
    [DllImport("advapi32.dll", EntryPoint = "LookupAccountNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool LookupAccountName(
        string? systemName,
        string accountName,
        [Out] byte[]? sid,
        ref uint sidLength,
        [Out] char[]? domainName,
        ref uint domainNameLength,
        out int use);
}

/// <summary><c>SID_NAME_USE</c>: what kind of account a SID names.</summary>
internal enum SidNameUse
{
    SidTypeUser = 1,
    SidTypeGroup,
    SidTypeDomain,
    SidTypeAlias,
    SidTypeWellKnownGroup,
    SidTypeDeletedAccount,
    SidTypeInvalid,
    SidTypeUnknown,
    SidTypeComputer,
    SidTypeLabel,
    SidTypeLogonSession,
}
