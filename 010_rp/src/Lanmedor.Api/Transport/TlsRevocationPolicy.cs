using System.Security.Cryptography.X509Certificates;

namespace Lanmedor.Api.Transport;

/// <summary>
/// The chain policy for server certificates: online revocation checking of every certificate except
/// the root, tolerating an unknown revocation status of the end and authority certificates.
/// </summary>
internal static class TlsRevocationPolicy
{
    /// <summary>
    /// A new policy each call, so one caller changing it cannot affect another. Online checks need
    /// revocation servers; the ignore flags keep an unreachable responder from failing the chain.
    /// </summary>
    public static X509ChainPolicy CreateChainPolicy() => new()
    {
        RevocationMode = X509RevocationMode.Online,
        RevocationFlag = X509RevocationFlag.ExcludeRoot,
        VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown
            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown,
    };
}
