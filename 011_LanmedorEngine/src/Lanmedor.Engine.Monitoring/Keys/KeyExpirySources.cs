namespace Lanmedor.Engine.Monitoring.Keys;

/// <summary>Raw expiry inputs before an age decision chooses the authoritative value.</summary>
public readonly record struct KeyExpirySources(
    DateTimeOffset? UserEntered,
    DateTimeOffset? NoticeExpiresAt,
    DateTimeOffset? IdentityExpiresAt)
{
    /// <summary>Identity beats its notice, and either beats a typed key.</summary>
    public DateTimeOffset? Resolve() => IdentityExpiresAt ?? NoticeExpiresAt ?? UserEntered;
}
