using System.Collections.Frozen;

namespace Lanmedor.Contracts.Update;

/// <summary>
/// A decoded signed update envelope. Carries the original manifest and
/// detached-signature bytes so the product can verify the signature over the
/// exact canonical manifest bytes; channel and version are typed status, never
/// an installer package selector.
/// </summary>
/// <param name="Manifest">Canonical UTF-8 manifest bytes, base64-encoded for JSON transport.</param>
/// <param name="Signature">Detached CMS signature bytes, base64-encoded for JSON transport.</param>
/// <param name="SignatureFormat">
/// Persisted wire token for the signature container. Only <c>cms_detached</c> is
/// currently defined. The product records the field now so a future format
/// migration has a real document form and a future client can reject an unknown
/// format instead of guessing.
/// </param>
public sealed record UpdateManifestEnvelopeV1(
    string Channel,
    RpProductVersion Version,
    DateTimeOffset PublishedAt,
    long PackageSize,
    string PackageSha256,
    RpProductVersion MinSupportedVersion,
    string Manifest,
    string? Signature,
    string? SignatureFormat);

/// <summary>
/// Either an accepted, bounds-checked schema candidate for the RP-0120 signature
/// verifier or an invalid envelope. Schema validity is deliberately not an update
/// decision: the verifier's verdict, the channel and both freshness bounds each get
/// their own vocabulary and rejection reason (RP-0060 §2.5 rows 14-19).
/// </summary>
/// <param name="Envelope">The decoded schema candidate, non-null on <see cref="ManifestFieldValidationOutcome.Accepted"/>.</param>
/// <param name="FailedField">
/// The offending schema-level field on an invalid result for operator diagnostics,
/// such as <c>packageSize</c> or the pairing check <c>signaturePair</c>.
/// Null on the valid path.
/// </param>
public readonly record struct ManifestValidationResult(
    ManifestFieldValidationOutcome Outcome,
    UpdateManifestEnvelopeV1? Envelope,
    string? FailedField)
{
    internal static ManifestValidationResult Valid(UpdateManifestEnvelopeV1 envelope) =>
        new(ManifestFieldValidationOutcome.Accepted, envelope, FailedField: null);

    internal static ManifestValidationResult Invalid(string field) =>
        new(ManifestFieldValidationOutcome.Invalid, Envelope: null, field);
}

/// <summary>
/// Default bounds check for a decoded signed update envelope before
/// passing the manifest/signature bytes to the RP-0120 verifier.
/// Every byte count is capped; the package SHA-256 is canonical 64-char lowercase
/// hex; the version and minimum-supported versions are parsed as RP-0007
/// versions. A channel is validated against its known channel set, and any
/// unknown value is rejected loudly as <c>channel</c> so a relay bug cannot
/// smuggle an arbitrary channel.
/// </summary>
public static class UpdateManifestValidator
{
    /// <summary>RP-0060 §2.5 row 14: upper bound for a refresh package.</summary>
    public const long MaxPackageBytes = 536870912L; // 512 MiB

    /// <summary>RP-0060 §2.5: one 64 KiB raw manifest and one 16 KiB CMS signature at most.</summary>
    public const int MaxManifestBytes = 65536;

    public const int MaxSignatureBytes = 16384;

    public static ManifestValidationResult Validate(
        string? channel,
        string? version,
        DateTimeOffset? publishedAt,
        long? packageSize,
        string? packageSha256,
        string? minSupportedVersion,
        string? manifest,
        string? signature,
        string? signatureFormat)
    {
        if (channel is null || !Channels.Contains(channel))
            return ManifestValidationResult.Invalid("channel");

        if (!RpProductVersion.TryParse(version, out var parsedVersion))
            return ManifestValidationResult.Invalid("version");

        if (publishedAt is not { } parsedPublishedAt)
            return ManifestValidationResult.Invalid("publishedAt");

        if (packageSize is not (>= 1 and { } sizeValue) || sizeValue > MaxPackageBytes)
            return ManifestValidationResult.Invalid("packageSize");

        if (!IsSha256Hex(packageSha256))
            return ManifestValidationResult.Invalid("packageSha256");

        if (!RpProductVersion.TryParse(minSupportedVersion, out var parsedMinimum))
            return ManifestValidationResult.Invalid("minSupportedVersion");

        if (!IsStrictBase64(manifest, MaxManifestBytes))
            return ManifestValidationResult.Invalid("manifest");

        // RP-0018's signature pairing invariant, restated for the bytes-carrying
        // envelope: signature and format are present together or absent together.
        if (signature is null != (signatureFormat is null))
            return ManifestValidationResult.Invalid("signaturePair");

        if (signature is not null)
        {
            // The persisted wire token RP-0018 / RP-0122 define. A distinct
            // validator reason from the bytes-shape one below: a token this build
            // cannot verify must be refused even when the body decodes cleanly.
            if (!string.Equals(signatureFormat, "cms_detached", StringComparison.Ordinal))
                return ManifestValidationResult.Invalid("signatureFormat");

            if (!IsStrictBase64(signature, MaxSignatureBytes))
                return ManifestValidationResult.Invalid("signature");
        }

        // Candidate only: these exact bytes still go to the RP-0120 verifier.
        return ManifestValidationResult.Valid(new UpdateManifestEnvelopeV1(
            channel, parsedVersion, parsedPublishedAt, sizeValue, packageSha256, parsedMinimum,
            manifest, signature, signatureFormat));
    }

    /// Canonical lowercase SHA-256 hex.
    private static bool IsSha256Hex([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        value is { Length: 64 } && value.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Non-empty base64 whose decoded size is at most <paramref name="maxBytes"/>.
    /// The pre-decode length cap bounds the input before anything is allocated.
    /// </summary>
    private static bool IsStrictBase64([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value, int maxBytes)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        // Pre-decode cap: reject oversized wire text rather than decoding then failing.
        if ((long)value.Length > ((long)maxBytes + 2L) / 3L * 4L)
            return false;

        const int StackThreshold = 4096;
        Span<byte> scratch = value.Length <= StackThreshold
            ? stackalloc byte[value.Length]
            : new byte[value.Length];

        return Convert.TryFromBase64String(value, scratch, out int written) && written > 0
            && written <= maxBytes;
    }

    private static readonly FrozenSet<string> Channels =
        new[] { "pilot", "stable" }.ToFrozenSet(StringComparer.Ordinal);
}
