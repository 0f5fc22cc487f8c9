/*
 * Declares the trust checks for updates: one asks whether a staged package is trusted for a pinned
 * publisher, and two ask whether manifest bytes verify against signature bytes in a named format,
 * one of them also against a manifest key pin.
 */
namespace Lanmedor.Update.Abstractions;

public enum UpdateTrustResult
{
    Trusted,
    NotTrusted,
}

public interface IUpdateSignatureVerifier
{
    UpdateTrustResult VerifyPackageTrust(string stagedFilePath, string pinnedPublisher);

    UpdateTrustResult VerifyManifestSignature(
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> signatureBytes,
        string signatureFormat);

    UpdateTrustResult VerifyManifestReleaseKey(
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> signatureBytes,
        string signatureFormat,
        string manifestKeyPin);
}
