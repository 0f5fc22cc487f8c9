/*
 * Lists each result a release-key signature check can return, one success and many failure kinds.
 */
namespace Lanmedor.Update.Trust;

public enum ReleaseKeyVerdict
{
    Verified,
    PinInvalid,
    Malformed,
    NotDetached,
    SignerCount,
    SignerCertificateMissing,
    PinMismatch,
    UnsupportedAlgorithm,
    DigestMismatch,
    BadSignature,
}
