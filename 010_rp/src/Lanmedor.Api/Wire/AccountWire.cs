using System.Text.Json.Serialization;

namespace Lanmedor.Api.Wire;

/// <summary>One page of the account's notices.</summary>
public sealed class NoticesPage
{
    /// <summary>
    /// Every field is nullable, so a missing field reads as null instead of failing the page.
    /// </summary>
    public IReadOnlyList<NoticeItem>? Items { get; init; }

    public string? Cursor { get; init; }

    public int? PageSize { get; init; }

    public bool? HasMore { get; init; }

    public bool? Gap { get; init; }

    public bool? StreamAvailable { get; init; }
}

/// <summary>One notice: its machine name (e.g. <c>account.credential.expiring</c>) and payload.</summary>
public sealed class NoticeItem
{
    public string? Name { get; init; }

    public NoticePayload? Notice { get; init; }
}

/// <summary>A notice's payload; an unreadable expiry is taken as none.</summary>
public sealed class NoticePayload
{
    public string? KeyId { get; init; }

    /// <summary>
    /// A malformed expiry reads as null here, keeping the rest of the notice and the page.
    /// </summary>
    [JsonConverter(typeof(LenientDateTimeOffsetConverter))]
    public DateTimeOffset? ExpiresAt { get; init; }

    public int? HorizonDays { get; init; }

    public int? Count { get; init; }

    public int? Overage { get; init; }

    public string? Reason { get; init; }

    public string? Feature { get; init; }

    public IReadOnlyList<string>? Reasons { get; init; }
}

/// <summary>Who the key belongs to and what it may do.</summary>
public sealed class AccountIdentity
{
    public AccountTenant? Tenant { get; init; }

    public IReadOnlyList<string>? ParticipantIdentifiers { get; init; }

    public AccountCredential? Credential { get; init; }
}

/// <summary>The account's tenant.</summary>
public sealed class AccountTenant
{
    public string? Name { get; init; }

    public string? Dic { get; init; }
}

/// <summary>The key itself: its expiry and scopes.</summary>
public sealed class AccountCredential
{
    /// <summary>
    /// There is no lenient converter here: a malformed expiry fails the whole identity read as
    /// unexpected_response.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    public IReadOnlyList<string>? Scopes { get; init; }
}

/// <summary>The key's mode, <c>live</c> or <c>sandbox</c>.</summary>
public sealed class Capabilities
{
    public string? Mode { get; init; }
}

/// <summary>The server's unauthenticated health answer.</summary>
public sealed class HealthAnswer
{
    public string? Status { get; init; }

    /// <summary>
    /// A malformed value here fails the whole answer as unexpected_response, unlike a notice's
    /// expiry.
    /// </summary>
    public DateTimeOffset? ServerTime { get; init; }
}

/// <summary>The update manifest envelope, checked field by field by the update validator.</summary>
public sealed class UpdateManifestAnswer
{
    public string? Channel { get; init; }

    public string? Version { get; init; }

    public DateTimeOffset? PublishedAt { get; init; }

    public long? PackageSize { get; init; }

    public string? PackageSha256 { get; init; }

    public string? MinSupportedVersion { get; init; }

    /// <summary>The signed inner manifest, base64.</summary>
    public string? Manifest { get; init; }

    public string? Signature { get; init; }

    public string? SignatureFormat { get; init; }
}
