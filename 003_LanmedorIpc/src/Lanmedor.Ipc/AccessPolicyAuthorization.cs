using System.Collections.Frozen;
using System.Runtime.Versioning;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// Caller-relative persisted authorization: a caller is an RP admin when it holds the policy's
/// admin group enabled (Built-in Administrators until that group is configured). When the
/// policy lists companies, a non-admin caller sees only the companies it views or manages;
/// otherwise every company is visible.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AccessPolicyAuthorization : IRpAuthorizationPolicy
{
    /// <summary>The well-known SID of Built-in Administrators.</summary>
    public const string BuiltinAdministratorsSid = "S-1-5-32-544";

    private readonly AccessPolicyStore _store;
    private readonly bool _multiSession;

    public AccessPolicyAuthorization(AccessPolicyStore store, IHostSessionModel host)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(host);
        _store = store;
        // Lanmedor.Windows.HostSession is not referenceable from Lanmedor.Ipc; the host model is injected.
        _multiSession = host.IsMultiSession;
    }

    public async ValueTask<CallerCapabilities> EvaluateAsync(CallerPrincipal? caller,
        CancellationToken cancellationToken)
    {
        var policy = await _store.GetAsync(cancellationToken).ConfigureAwait(false);
        return Evaluate(policy, _multiSession, caller);
    }

    /// <summary>Caller-relative capabilities over a resolved policy (never cached across calls).</summary>
    public static CallerCapabilities Evaluate(AccessPolicySnapshot policy, bool multiSession,
        CallerPrincipal? caller)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var doc = policy.Document;
        var warning = policy.WarningCode;
        AccessWriteMode effective;
        if (policy.IsInvalid)
        {
            // Invalid resets to Managers-only (it must hold on the multi-session host too, so
            // one worker cannot restore full write availability for another on read-repair).
            effective = AccessWriteMode.Admins;
        }
        else if (multiSession)
        {
            effective = AccessWriteMode.Admins;
            if (doc?.WriteAccess == AccessWriteMode.Interactive)
                warning = "access_policy_invalid";
        }
        else
        {
            effective = doc?.WriteAccess ?? AccessWriteMode.Interactive;
        }

        var adminSid = doc?.AdminGroupSid ?? BuiltinAdministratorsSid;
        var isAdmin = caller is not null && caller.HasEnabledGroup(adminSid);
        var manageInstallation = caller is not null && (isAdmin || effective == AccessWriteMode.Interactive);
        var policyUsable = !policy.IsInvalid;
        // An unusable policy, a policy listing companies, or a SID-less caller on the
        // multi-session host yields a per-caller company scope instead of every company.
        var seesAllCompanies = policyUsable
            && doc?.Companies is not { Count: > 0 } && !(multiSession && caller is null);
        var adminGroupConfigured = doc?.AdminGroupSid is not null;

        if (seesAllCompanies || isAdmin)
        {
            return new(ViewInstallation: true, manageInstallation, isAdmin,
                MultiSessionHost: multiSession, warning)
            {
                AdminGroupConfigured = adminGroupConfigured,
                PolicyUsable = policyUsable,
            };
        }

        return new(ViewInstallation: true, ManageInstallation: false, IsAdmin: false,
            MultiSessionHost: multiSession, warning)
        {
            Companies = ScopeOf(doc?.Companies, caller),
            AdminGroupConfigured = adminGroupConfigured,
            PolicyUsable = policyUsable,
        };
    }

    /// <summary>The companies the caller views (is on their Viewers list) and manages (is on their
    /// Managers list) — the service's own grant-list matching re-evaluated per caller.</summary>
    public static CompanyAccessScope ScopeOf(IReadOnlyList<CompanyAccessV1>? entries,
        CallerPrincipal? caller)
    {
        if (entries is null || entries.Count == 0 || caller is null)
            return CompanyAccessScope.None;
        var viewed = new HashSet<string>(entries.Count, StringComparer.Ordinal);
        var managed = new HashSet<string>(entries.Count, StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (Qualifies(entry.Managers))
            {
                managed.Add(entry.CompanyId);
                viewed.Add(entry.CompanyId);
            }
            else if (Qualifies(entry.Viewers))
            {
                viewed.Add(entry.CompanyId);
            }
        }
        return new CompanyAccessScope(viewed.ToFrozenSet(StringComparer.Ordinal),
            managed.ToFrozenSet(StringComparer.Ordinal));

        bool Qualifies(IReadOnlyList<string>? sids) => sids is not null && sids.Any(sid =>
            string.Equals(sid, caller.UserSid, StringComparison.Ordinal)
            || caller.HasEnabledGroup(sid));
    }
}
