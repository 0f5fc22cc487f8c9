using System;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Lanmedor.Update.Trust;

// Knob: update-distribution 04 — detached CMS, pinned ECDSA key, both layers only.

/// <summary>Release-key manifest signature verification against a pinned key digest.</summary>
public static class ReleaseKeyManifestVerifier
{
    /// <summary>The only signature format v1 understands: a detached CMS signature blob.</summary>
    public const string CmsDetachedFormat = "cms_detached";

    private const string DataOid = "1.2.840.113549.1.7.1";
    private const string ContentTypeAttributeOid = "1.2.840.113549.1.9.3";
    private const string MessageDigestAttributeOid = "1.2.840.113549.1.9.4";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    private const string Sha384Oid = "2.16.840.1.101.3.4.2.2";
    private const string Sha512Oid = "2.16.840.1.101.3.4.2.3";

    /// <summary>
    /// A well-formed pin is 64 lower-case hex chars: the SHA-256 digest of the DER
    /// SubjectPublicKeyInfo. Any other shape is a configuration defect, reported as
    /// <see cref="ReleaseKeyVerdict.PinInvalid"/>.
    /// </summary>
    public static bool IsWellFormedPin([NotNullWhen(true)] string? pin)
        => pin is { Length: 64 } && pin.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>Lower-case hex SHA-256 of DER SubjectPublicKeyInfo.</summary>
    public static string PinOf(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Verifies a detached CMS signature over the manifest bytes. A pin fixes two layers only —
    /// the pinned-key ECDSA P-256 signer and the manifest digest — and the signing
    /// certificate is resolved from the signature itself. Countersigners and a matching-pin
    /// certificate that did not produce the signature are rejected.
    /// Byte splicing and signer/manifest rebinding inside the detached blob still fail closed.
    /// </summary>
    /// <param name="manifest">The exact manifest bytes from the update document.</param>
    /// <param name="signature">The signature bytes from the document's <c>sig</c> field.</param>
    /// <param name="signatureFormat">Must equal <see cref="CmsDetachedFormat"/>.</param>
    /// <param name="pin">Lower-case hex SHA-256 of the DER SubjectPublicKeyInfo to accept.</param>
    public static ReleaseKeyVerdict Verify(ReadOnlyMemory<byte> manifest, ReadOnlyMemory<byte> signature, string signatureFormat, string pin)
    {
        if (!IsWellFormedPin(pin)) return ReleaseKeyVerdict.PinInvalid;
        if (!string.Equals(signatureFormat, CmsDetachedFormat, StringComparison.Ordinal)
            || manifest.IsEmpty || signature.IsEmpty)
            return ReleaseKeyVerdict.Malformed;
        try
        {
            return VerifyCore(manifest, signature.Span, pin);
        }
        catch (Exception ex) when (ex is CryptographicException or AsnContentException or ArgumentException)
        {
            return ReleaseKeyVerdict.Malformed;
        }
    }

    // Knob: update-distribution 04 — detached CMS verification and pin matching.
    private static ReleaseKeyVerdict VerifyCore(ReadOnlyMemory<byte> manifest, ReadOnlySpan<byte> signature, string pin)
    {
        // Exactly one top-level DER element: a signature followed by trailing bytes is rejected
        // before any framework parsing (byte splice).
        if (!AsnDecoder.TryReadEncodedValue(signature, AsnEncodingRules.DER, out _, out _, out _, out var consumed)
            || consumed != signature.Length)
            return ReleaseKeyVerdict.Malformed;

        // Structural pre-check: a SignedData blob whose encapsulated content is present is a
        // non-detached signature, reported distinctly from any other structural defect.
        var structural = new SignedCms();
        structural.Decode(signature);
        if (!string.Equals(structural.ContentInfo.ContentType.Value, DataOid, StringComparison.Ordinal))
            return ReleaseKeyVerdict.Malformed;
        if (structural.ContentInfo.Content.Length != 0)
            return ReleaseKeyVerdict.NotDetached;

        // Detached verification reads the covered manifest bytes from this content copy.
        var cms = new SignedCms(new ContentInfo(manifest.ToArray()), detached: true);
        cms.Decode(signature);

        if (cms.SignerInfos.Count != 1) return ReleaseKeyVerdict.SignerCount;
        var signer = cms.SignerInfos[0];
        if (signer.CounterSignerInfos.Count != 0) return ReleaseKeyVerdict.SignerCount;

        var certificate = signer.Certificate;
        if (certificate is null) return ReleaseKeyVerdict.SignerCertificateMissing;
        // Knob: update-distribution 04 — only the pinned key signature is accepted.
        if (!string.Equals(PinOf(certificate), pin, StringComparison.Ordinal))
            return ReleaseKeyVerdict.PinMismatch;

        using (var ecdsa = certificate.GetECDsaPublicKey())
        {
            if (ecdsa is null || ecdsa.KeySize != 256)
                return ReleaseKeyVerdict.UnsupportedAlgorithm;
        }

        if (DigestAlgorithmOf(signer) is not { } algorithm)
            return ReleaseKeyVerdict.UnsupportedAlgorithm;

        if (signer.SignedAttributes.Count != 0)
        {
            var signedAttributes = CheckSignedAttributes(signer.SignedAttributes, CryptographicOperations.HashData(algorithm, manifest.Span));
            if (signedAttributes is { } signedAttributesFailure)
                return signedAttributesFailure;
        }

        try
        {
            signer.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException)
        {
            return ReleaseKeyVerdict.BadSignature;
        }
        return ReleaseKeyVerdict.Verified;
    }

    private static HashAlgorithmName? DigestAlgorithmOf(SignerInfo signer) => signer.DigestAlgorithm.Value switch
    {
        Sha256Oid => HashAlgorithmName.SHA256,
        Sha384Oid => HashAlgorithmName.SHA384,
        Sha512Oid => HashAlgorithmName.SHA512,
        _ => null,
    };

    // Knob: update-distribution 04 — the signedAttrs content/digest binding (RFC 5652 §5.4) that
    // ties the verified signature to exactly the manifest bytes; one authenticated, matching
    // message digest per signature.
    private static ReleaseKeyVerdict? CheckSignedAttributes(
        CryptographicAttributeObjectCollection attributes, byte[] manifestDigest)
    {
        Pkcs9ContentType? declaredContentType = null;
        Pkcs9MessageDigest? declaredDigest = null;
        var contentTypeCount = 0;
        var digestCount = 0;
        foreach (var attribute in attributes)
        {
            if (string.Equals(attribute.Oid.Value, ContentTypeAttributeOid, StringComparison.Ordinal))
            {
                contentTypeCount++;
                declaredContentType = attribute.Values.Count == 1 ? attribute.Values[0] as Pkcs9ContentType : null;
            }
            else if (string.Equals(attribute.Oid.Value, MessageDigestAttributeOid, StringComparison.Ordinal))
            {
                digestCount++;
                declaredDigest = attribute.Values.Count == 1 ? attribute.Values[0] as Pkcs9MessageDigest : null;
            }
        }
        if (contentTypeCount != 1 || digestCount != 1 || declaredDigest is null
            || !string.Equals(declaredContentType?.ContentType.Value, DataOid, StringComparison.Ordinal))
            return ReleaseKeyVerdict.Malformed;

        return CryptographicOperations.FixedTimeEquals(declaredDigest.MessageDigest, manifestDigest)
            ? null
            : ReleaseKeyVerdict.DigestMismatch;
    }
}
