using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Lanmedor.Service.Windows.Native;

/// <summary>advapi32: reading a token's information classes.</summary>
internal static class Advapi32
{
    /// <summary><c>TokenGroups</c>: a <c>TOKEN_GROUPS</c> of SID and attribute pairs.</summary>
    public const int TokenGroups = 2;

    /// <summary><c>TokenSessionId</c>: the token's session, a DWORD.</summary>
    public const int TokenSessionId = 12;

    /// <summary><c>TokenElevation</c>: a <c>TOKEN_ELEVATION</c>, one DWORD that is non-zero when elevated.</summary>
    public const int TokenElevation = 20;

    [DllImport("advapi32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool GetTokenInformation(
        SafeAccessTokenHandle token,
        int tokenInformationClass,
        IntPtr tokenInformation,
        int tokenInformationLength,
        out int returnLength);
}
