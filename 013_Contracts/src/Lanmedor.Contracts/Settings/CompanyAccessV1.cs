namespace Lanmedor.Contracts.Settings;

/// <summary>
/// Per-company access control: per-user viewer / manager grants, optionally backed by an outbound-
/// owner check (Moxfield / Archidekt) so the user must own the source profile to read or manage
/// the company.
/// </summary>
public sealed record CompanyAccessV1
{
    public required string CompanyId { get; init; }

    /// <summary>
    /// Nightscribe user ids that may view any deck of this company on the public
    /// <c>/api/company/{id}/deck*</c> reads, regardless of deck visibility (deck-level still
    /// applies). Empty array = no per-user grants.
    /// </summary>
    public IReadOnlyList<string>? Viewers { get; init; }

    /// <summary>
    /// Nightscribe user ids that may mutate this company (rename, set password, delete, archive
    /// deck, restore deck) without needing the company access code. Empty array = no
    /// per-user grants.
    /// </summary>
    public IReadOnlyList<string>? Managers { get; init; }

    /// <summary>Outbound-owner check that gates access via the user's Moxfield / Archidekt link.</summary>
    public OutboundOwnerCheck? OutboundOwnerCheck { get; init; }

    /// <summary>
    /// Nightscribe user ids that have passed <see cref="OutboundOwnerCheck"/> at least once; once
    /// a user is in this list, they can view + manage going forward without re-running the
    /// upstream metadata fetch. Ignored when <see cref="OutboundOwnerCheck"/> is <c>null</c>.
    /// </summary>
    public IReadOnlyList<string>? OutboundOwners { get; init; }
}
