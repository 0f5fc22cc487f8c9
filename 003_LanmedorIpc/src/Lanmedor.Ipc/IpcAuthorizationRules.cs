using System.Collections.Frozen;
using System.Runtime.Versioning;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// The frozen method → rule table: the service maps every permissioned method to exactly one
/// identity-derived rule; peer-token identity is the sole genuine authority and request-side
/// company/admin bindings are never authority sources.
/// </summary>
[SupportedOSPlatform("windows")]
public static class IpcAuthorizationRules
{
    /// <summary>Sids that are not a logged-on interactive user — always refused.</summary>
    private static readonly string[] ServiceAccountSids = ["S-1-5-18", "S-1-5-19", "S-1-5-20"];

    /// <summary>Every permissioned method mapped to its access rule.</summary>
    public static IReadOnlyDictionary<string, IpcAccessRule> Table { get; } =
        new Dictionary<string, IpcAccessRule>(StringComparer.Ordinal)
        {
            ["GetState"] = IpcAccessRule.AnyInteractive,
            ["Subscribe"] = IpcAccessRule.AnyInteractive,
            ["GetSettings"] = IpcAccessRule.AnyInteractive,
            ["GetChangeLogPage"] = IpcAccessRule.AnyInteractive,
            ["GetCallerCapabilities"] = IpcAccessRule.AnyInteractive,
            // Reads Connecting/InstanceBusy/Connected expose nothing another view lacks.
            ["RunConnectionCheck"] = IpcAccessRule.AnyInteractiveRateLimited,
            ["ProposeChange"] = IpcAccessRule.Admin,
            ["ConfirmChange"] = IpcAccessRule.ProposalScope,
            ["SetCompanyKey"] = IpcAccessRule.CompanyManager,
            ["ProposeCompanyChange"] = IpcAccessRule.CompanyManager,
            ["ResetBreaker"] = IpcAccessRule.Admin,
            ["PostponeUpdate"] = IpcAccessRule.Admin,
            ["DiscoverBranches"] = IpcAccessRule.CompanyManager,
            ["TestCompanyKey"] = IpcAccessRule.CompanyManagerRateLimited,
            ["CancelChange"] = IpcAccessRule.Proposer,
            ["GetAdminContacts"] = IpcAccessRule.AnyInteractive,
            ["GetAccessPolicy"] = IpcAccessRule.RpAdmin,
            ["ListLocalAccounts"] = IpcAccessRule.RpAdminRateLimited,
            ["ProposeAccessChange"] = IpcAccessRule.RpAdmin,
            ["ProposeAdminBootstrap"] = IpcAccessRule.ElevatedAdministrator,
            ["CheckFolderRights"] = IpcAccessRule.AdminRateLimited,
            ["ProposeFolderRightsFix"] = IpcAccessRule.RpAdmin,
            ["ProposeLeaseTakeover"] = IpcAccessRule.RpAdmin,
            ["ProposeMachineAutostart"] = IpcAccessRule.RpAdmin,
            ["ProposeApplyPendingRoot"] = IpcAccessRule.Admin,
            ["GetAuthorizationAuditPage"] = IpcAccessRule.RpAdmin,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>Whether a rule resolves a caller identity at all (otherwise sid-less is allowed).</summary>
    public static bool NeedsIdentity(IpcAccessRule rule)
    {
        return rule is IpcAccessRule.Admin or IpcAccessRule.CompanyManager
            or IpcAccessRule.CompanyManagerRateLimited or IpcAccessRule.RpAdmin
            or IpcAccessRule.RpAdminRateLimited or IpcAccessRule.AdminRateLimited
            or IpcAccessRule.ElevatedAdministrator or IpcAccessRule.Proposer
            or IpcAccessRule.ProposalScope;
    }

    /// <summary>
    /// The <see cref="IpcAccessRule.ElevatedAdministrator"/> gate itself: a non-service account
    /// whose token carries the <em>enabled</em> built-in Administrators group —
    /// <see cref="CallerPrincipal.HasEnabledGroup"/> is the <c>SE_GROUP_ENABLED</c> check, so a
    /// standard user who knows the SID but holds only a disabled group token is refused
    /// (start time rehearses it via <see cref="AdminBootstrapProtocol.CheckStart"/>).
    /// </summary>
    public static bool IsElevatedAdministrator(CallerPrincipal? caller)
    {
        return caller is not null
            && !ServiceAccountSids.Contains(caller.UserSid, StringComparer.Ordinal)
            && caller.HasEnabledGroup(AccessPolicyAuthorization.BuiltinAdministratorsSid);
    }

    /// <summary>
    /// Whether a rule's caller passes may land in the audit sink at all: identity-resolving
    /// rules only, so a sid-less caller cannot attribute a log entry.
    /// </summary>
    public static bool AuditsAllowed(IpcAccessRule rule) => NeedsIdentity(rule);

    /// <summary>Whether a rule's caller passes are rate-limited.</summary>
    public static bool IsRateLimited(IpcAccessRule rule)
    {
        return rule is IpcAccessRule.AnyInteractiveRateLimited or IpcAccessRule.AdminRateLimited
            or IpcAccessRule.RpAdminRateLimited or IpcAccessRule.CompanyManagerRateLimited
            or IpcAccessRule.ElevatedAdministrator;
    }

    /// <summary>
    /// Whether a proposal of this kind must be confirmed and cancelled by an RP admin: the
    /// access kinds — including the temporary bootstrap pair (<c>companies-cleared</c>,
    /// <c>restore-last-good</c>) — plus the installation-lease takeover.
    /// </summary>
    public static bool ConfirmNeedsRpAdmin(ProposalKind kind)
    {
        return kind is ProposalKind.Access
            or ProposalKind.CompaniesCleared or ProposalKind.AdminBootstrapRestoreLastGood
            or ProposalKind.LeaseTakeover;
    }
}
