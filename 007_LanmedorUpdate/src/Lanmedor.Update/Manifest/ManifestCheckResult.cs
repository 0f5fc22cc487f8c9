using Lanmedor.Contracts.Update;

namespace Lanmedor.Update.Manifest;

/// <summary>Outcome of one manifest visit (auto or manual check — same endpoint).</summary>
public enum ManifestCheckOutcome
{
    /// <summary>Updates disabled in configuration — nothing checked.</summary>
    Disabled,

    /// <summary>No release published on the channel (<c>no_release</c>).</summary>
    NoRelease,

    /// <summary>
    /// The composite-key updater surface answered <c>not_served</c> (finding 12): this build
    /// has no updater-distribution profile — a bounded skip. Never an error, never a
    /// failure surface.
    /// </summary>
    NotServed,

    /// <summary>A validated, trusted newer release is offered.</summary>
    Available,

    /// <summary>Shape-valid but failed a document/manifest validation rule.</summary>
    Invalid,
}

/// <summary>Result of one manifest check.</summary>
/// <param name="Outcome">What the check produced.</param>
/// <param name="Envelope">
/// The validated advertised release for <see cref="ManifestCheckOutcome.Available"/>.
/// </param>
/// <param name="ReasonCode">
/// Fail-safe detail on <see cref="ManifestCheckOutcome.Invalid"/> (which validation rule
/// failed); <c>no_release</c> on an empty channel.
/// </param>
public sealed record ManifestCheckResult(
    ManifestCheckOutcome Outcome,
    UpdateManifestEnvelopeV1? Envelope,
    string? ReasonCode)
{
    internal static readonly ManifestCheckResult DisabledResult
        = new(ManifestCheckOutcome.Disabled, null, null);

    internal static readonly ManifestCheckResult NotServedResult
        = new(ManifestCheckOutcome.NotServed, null, null);

    internal static readonly ManifestCheckResult NoReleaseResult
        = new(ManifestCheckOutcome.NoRelease, null, "no_release");

    internal static ManifestCheckResult InvalidResult(string? reasonCode)
        => new(ManifestCheckOutcome.Invalid, null, reasonCode ?? "manifest_invalid");

    internal static ManifestCheckResult AvailableResult(UpdateManifestEnvelopeV1 envelope)
        => new(ManifestCheckOutcome.Available, envelope, null);
}
