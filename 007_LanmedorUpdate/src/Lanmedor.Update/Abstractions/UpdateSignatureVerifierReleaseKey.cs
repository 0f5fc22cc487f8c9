using Lanmedor.Update.Trust;

namespace Lanmedor.Update.Abstractions;

// Portable verifier for release-key mode: the manifest signature is checked against the pinned key
// by ReleaseKeyManifestVerifier; the Windows-only checks (Authenticode package trust, the publisher
// chain over a manifest) stay refused, as the neutral verifier refuses them.
public sealed class ReleaseKeySignatureVerifier : IUpdateSignatureVerifier
{
    private ReleaseKeySignatureVerifier()
    {
    }

    public static readonly ReleaseKeySignatureVerifier Instance = new ReleaseKeySignatureVerifier();

    public UpdateTrustResult VerifyPackageTrust(string stagedFilePath, string pinnedPublisher) =>
        NeutralUpdateSignatureVerifier.Instance.VerifyPackageTrust(stagedFilePath, pinnedPublisher);

    public UpdateTrustResult VerifyManifestSignature(
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> signatureBytes,
        string signatureFormat) =>
        NeutralUpdateSignatureVerifier.Instance.VerifyManifestSignature(manifestBytes, signatureBytes, signatureFormat);

    public UpdateTrustResult VerifyManifestReleaseKey(
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> signatureBytes,
        string signatureFormat,
        string manifestKeyPin) =>
        ReleaseKeyManifestVerifier.Verify(manifestBytes, signatureBytes, signatureFormat, manifestKeyPin) == ReleaseKeyVerdict.Verified
            ? UpdateTrustResult.Trusted
            : UpdateTrustResult.NotTrusted;
}
