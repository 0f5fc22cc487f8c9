namespace Lanmedor.Core;

/// <summary>The owner SID of a file.</summary>
public interface IFileOwnerReader
{
    /// <summary>The owner's SID, or <see langword="null"/> when the owner cannot be read.</summary>
    string? ReadOwnerSid(string path);
}

/// <summary>The per-company check that the outbound source files are owned by the accounts the
/// access policy lists, and the claim-time gate on the policy itself.</summary>
public interface IOutboundOwnerCheck
{
    ValueTask<OutboundOwnerVerdict> CheckAsync(
        string companyId, IReadOnlyList<string> paths, CancellationToken cancellationToken);

    /// <summary>Whether outbound items may be claimed at all: a damaged policy blocks the claim.</summary>
    ValueTask<bool> MayClaimAsync(CancellationToken cancellationToken);
}

/// <summary>The verdict of the outbound owner check for one item's source files.</summary>
public enum OutboundOwnerVerdict
{
    /// <summary>Every file is owned by a listed account, or the company has no check.</summary>
    Allowed,

    /// <summary>A file has a foreign owner; the check only warns, so the item goes on.</summary>
    AllowedObserveOnlyForeignOwnerSid,

    /// <summary>A file has a foreign owner and the check is enforced: the item is refused.</summary>
    DeniedForeignOwnerSid,

    /// <summary>The access policy cannot be read: the item is held.</summary>
    BlockedByPolicyUnavailable,
}
