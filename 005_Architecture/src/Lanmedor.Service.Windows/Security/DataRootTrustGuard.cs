namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// The principals the data root may be owned by, and the only ones that may hold rights to
/// delete, re-own or re-permission its parent: LocalSystem, the built-in Administrators and
/// TrustedInstaller.
/// </summary>
public static class DataRootTrustGuard
{
    /// <summary>
    /// SIDs are matched by exact ordinal string equality, so only the canonical "S-1-..." text form
    /// of these SIDs counts.
    /// </summary>
    private const string LocalSystemSid = "S-1-5-18";
    private const string AdministratorsSid = "S-1-5-32-544";
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>Whether <paramref name="sid"/> is one of the trusted principals; null is not.</summary>
    public static bool IsTrustedOwner(string? sid) =>
        sid is LocalSystemSid or AdministratorsSid or TrustedInstallerSid;
}
