/*
 * Fallback verifier that ignores every argument, including empty byte buffers and pins, and
 * answers the same way for package and manifest checks.
 */
namespace Lanmedor.Update.Abstractions;

// Fail-closed default: every verification answer is NotTrusted.
public sealed class NeutralUpdateSignatureVerifier : IUpdateSignatureVerifier
{
    /// <summary>
    /// The private constructor makes Instance the single shared object; it holds no state, so it
    /// can be shared without locking.
    /// </summary>
    private NeutralUpdateSignatureVerifier()
    {
    }

    public static readonly NeutralUpdateSignatureVerifier Instance = new NeutralUpdateSignatureVerifier();

    public UpdateTrustResult VerifyPackageTrust(string stagedFilePath, string pinnedPublisher) =>
        UpdateTrustResult.NotTrusted;

    public UpdateTrustResult VerifyManifestSignature(
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> signatureBytes,
        string signatureFormat) => UpdateTrustResult.NotTrusted;

    public UpdateTrustResult VerifyManifestReleaseKey(
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> signatureBytes,
        string signatureFormat,
        string manifestKeyPin) => UpdateTrustResult.NotTrusted;
}
