using System;
using Lanmedor.Contracts.Update;

namespace Lanmedor.Update;

// Knob: update-distribution 03 — compiled defaults.

/// <summary>Update behaviour knobs.</summary>
public sealed record UpdateOptions
{
    /// <summary>Stable channel name; excluded from release-key acceptance on the client.</summary>
    public const string StableChannel = "stable";

    public required bool Enabled { get; init; }
    public required string Channel { get; init; }
    public required RpProductVersion CurrentVersion { get; init; }

    // Knob: update-distribution 04 — either pin enables verification.
    public required string PinnedPublisher { get; init; }

    /// <summary>Lowercase-hex SHA-256 of the embedded SPKI; empty when not pinned.</summary>
    public string ManifestKeyPin { get; init; } = string.Empty;
    public required string StagingDirectory { get; init; }
    public TimeOnly WindowStartLocal { get; init; } = new(22, 0);
    public TimeOnly WindowEndLocal { get; init; } = new(5, 0);
    public TimeSpan PostponeDuration { get; init; } = TimeSpan.FromHours(24);
    public int MaxPostpones { get; init; } = 3;
    public long MaxPackageBytes { get; init; } = 512L * 1024 * 1024;

    /// <summary>
    /// Trust posture implied by the pins: a pinned publisher outranks a pinned key; stable never
    /// counts as keyed.
    /// </summary>
    public UpdateTrustMode TrustMode => ResolveTrustMode(PinnedPublisher, ManifestKeyPin, Channel);

    /// <summary>Trust posture for the given pins and channel.</summary>
    public static UpdateTrustMode ResolveTrustMode(string pinnedPublisher, string manifestKeyPin, string channel)
    {
        if (!string.IsNullOrWhiteSpace(pinnedPublisher)) return UpdateTrustMode.Authenticode;
        if (string.IsNullOrEmpty(manifestKeyPin) || string.Equals(channel, StableChannel, StringComparison.Ordinal))
            return UpdateTrustMode.None;
        return UpdateTrustMode.ReleaseKey;
    }

    /// <summary>Sanity checks; throws <see cref="InvalidOperationException"/>.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Channel))
            throw new InvalidOperationException("update_channel_invalid");
        if (string.IsNullOrWhiteSpace(StagingDirectory))
            throw new InvalidOperationException("update_staging_directory_invalid");
        if (PostponeDuration <= TimeSpan.Zero || MaxPostpones < 0 || MaxPackageBytes < 1)
            throw new InvalidOperationException("update_limit_invalid");
        if (!string.IsNullOrEmpty(ManifestKeyPin) && !Trust.ReleaseKeyManifestVerifier.IsWellFormedPin(ManifestKeyPin))
            throw new InvalidOperationException("update_manifest_key_pin_invalid");
        if (Enabled && TrustMode == UpdateTrustMode.None)
            throw new InvalidOperationException("update_pinned_publisher_missing");
    }
}
