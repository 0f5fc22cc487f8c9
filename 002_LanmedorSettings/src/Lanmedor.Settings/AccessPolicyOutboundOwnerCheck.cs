using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using System.Collections.Generic;

namespace Lanmedor.Settings;

/// <summary>
/// Root-owned production binding for caller-specific owner policy. Rooms consumes only
/// this narrow admission check; it neither widens the generic settings read facade nor
/// links the profile/tray/CLI hosts ADR-0167.
/// </summary>
public sealed class AccessPolicyOutboundOwnerCheck : IOutboundOwnerCheck
{
    private readonly AccessPolicyStore _store;
    private readonly IFileOwnerReader _owners;

    public AccessPolicyOutboundOwnerCheck(
        AccessPolicyStore store,
        IFileOwnerReader owners)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(owners);
        _store = store;
        _owners = owners;
    }

    public async ValueTask<OutboundOwnerVerdict> CheckAsync(
        string companyId,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
        => Judge(
            await _store.GetAsync(cancellationToken).ConfigureAwait(false),
            companyId,
            paths,
            _owners.ReadOwnerSid);

    /// <summary>
    /// Claim-time fail-closed gate: only a policy that is not invalid may claim;
    /// a damaged access.json blocks the claim.
    /// </summary>
    public async ValueTask<bool> MayClaimAsync(CancellationToken cancellationToken) =>
        MayClaim(await _store.GetAsync(cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Unified claim gate ADR-0176: every policy state except an invalid access.json
    /// may claim.
    /// </summary>
    public static bool MayClaim(AccessPolicySnapshot policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        return !policy.IsInvalid;
    }

    public static OutboundOwnerVerdict Judge(
        AccessPolicySnapshot policy,
        string companyId,
        IReadOnlyList<string> paths,
        Func<string, string?> ownerOf)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(ownerOf);
        if (policy.IsInvalid)
        {
            return OutboundOwnerVerdict.BlockedByPolicyUnavailable;
        }
        var company = policy.Document?.Companies?.FirstOrDefault(
            c => string.Equals(c.CompanyId, companyId, StringComparison.Ordinal));
        if (company?.OutboundOwnerCheck is null or OutboundOwnerCheck.Off)
        {
            return OutboundOwnerVerdict.Allowed;
        }
        var allowed = company.OutboundOwners ?? [];
        var clean = paths.Count == 0
            || paths.Any(path =>
            {
                var owner = ownerOf(path);
                return owner is null || !allowed.Contains(owner, StringComparer.Ordinal);
            })
                ? OutboundOwnerVerdict.DeniedForeignOwnerSid
                : OutboundOwnerVerdict.Allowed;
        if (clean == OutboundOwnerVerdict.Allowed)
        {
            return OutboundOwnerVerdict.Allowed;
        }
        return company.OutboundOwnerCheck == OutboundOwnerCheck.Enforce
            ? OutboundOwnerVerdict.DeniedForeignOwnerSid
            : OutboundOwnerVerdict.AllowedObserveOnlyForeignOwnerSid;
    }
}
