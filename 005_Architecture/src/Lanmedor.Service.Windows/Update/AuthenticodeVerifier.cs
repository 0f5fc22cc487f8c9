using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Lanmedor.Service.Windows.Native;
using Lanmedor.Update.Abstractions;

namespace Lanmedor.Service.Windows.Update;

/// <summary>
/// Authenticode + chain + publisher-pin verification of the staged update file (D-30, P19.4).
///
/// WinVerifyTrust checks the embedded code-signing signature with revocation checked over the whole
/// chain, so a signed-but-revoked binary fails. The signer, its issuer and the chain root are then
/// matched against the publisher pin. Any non-clean status refuses the launch (fail-closed).
///
/// Publisher identity is not a certificate-subject comparison; the match is made by
/// <see cref="PublisherPin"/> over the signer, issuer and root certificates.
/// </summary>
public sealed partial class AuthenticodeVerifier : IUpdateSignatureVerifier
{
    public const string CmsDetachedFormat = "cms_detached";
    /// <summary>
    /// This is the code-signing extended key usage, which the manifest chain must allow.
    /// </summary>
    private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

    /// <summary>
    /// The pin is parsed on each call, so a malformed pin refuses every manifest rather than
    /// failing construction.
    /// </summary>
    private readonly string _manifestPin;
    private readonly ILogger<AuthenticodeVerifier> _logger;

    public AuthenticodeVerifier(string manifestPin, ILogger<AuthenticodeVerifier> logger)
    {
        ArgumentNullException.ThrowIfNull(manifestPin);
        ArgumentNullException.ThrowIfNull(logger);
        _manifestPin = manifestPin;
        _logger = logger;
    }

    /// <summary>Any non-clean status throws away the certificates and fails.</summary>
    public UpdateTrustResult VerifyPackageTrust(string stagedFilePath, string pinnedPublisher)
    {
        // An empty path or a pin that does not parse refuses before the file is opened.
        if (string.IsNullOrEmpty(stagedFilePath) || !PublisherPin.TryParse(pinnedPublisher, out PublisherPin? pin) || pin is null)
        {
            LogRefused("update_pin_invalid", 0);
            return UpdateTrustResult.NotTrusted;
        }

        // The file stays open with FileShare.Read through both WinVerifyTrust and the pin match,
        // so no other writer can change it between the two.
        try
        {
            using FileStream staged = new(Path.GetFullPath(stagedFilePath), FileMode.Open, FileAccess.Read, FileShare.Read);
            (X509Certificate2? signer, X509Certificate2? chainIntermediate, X509Certificate2? chainRoot) =
                VerifyAuthenticode(staged, out int status);
            using X509Certificate2? ownedSigner = signer;
            using X509Certificate2? ownedIntermediate = chainIntermediate;
            using X509Certificate2? ownedRoot = chainRoot;

            // A status of 0 here means the signature verified but no signer certificate could be
            // read from the provider state.
            if (ownedSigner is null)
            {
                LogRefused("update_authenticode_failed", status);
                return UpdateTrustResult.NotTrusted;
            }

            // All three certificates go to the pin; on a short chain the intermediate or root may
            // be null.
            if (!pin.Matches(ownedSigner, ownedIntermediate, ownedRoot))
            {
                LogRefused("update_publisher_mismatch", 0);
                return UpdateTrustResult.NotTrusted;
            }

            return UpdateTrustResult.Trusted;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or ArgumentException or NotSupportedException)
        {
            // The exception's HResult is logged as the status.
            LogRefused("update_package_unreadable", exception.HResult);
            return UpdateTrustResult.NotTrusted;
        }
    }

    /// <summary>Detached CMS signature over the manifest bytes, chain-built online for code signing.</summary>
    public UpdateTrustResult VerifyManifestSignature(ReadOnlyMemory<byte> manifestBytes, ReadOnlyMemory<byte> signatureBytes, string signatureFormat)
    {
        // Every input fault logs the same code, with status 0.
        if (!string.Equals(signatureFormat, CmsDetachedFormat, StringComparison.Ordinal)
            || manifestBytes.IsEmpty
            || signatureBytes.IsEmpty
            || !PublisherPin.TryParse(_manifestPin, out PublisherPin? pin) || pin is null)
        {
            LogRefused("update_manifest_signature_invalid", 0);
            return UpdateTrustResult.NotTrusted;
        }

        // The signature over the bytes is checked first; the chain is then built from the signer
        // it yields.
        X509Certificate2? signer = VerifyCmsDetached(manifestBytes.Span, signatureBytes.Span, out int error);
        using X509Certificate2? owned = signer;
        if (owned is null)
        {
            LogRefused("update_manifest_signature_invalid", error);
            return UpdateTrustResult.NotTrusted;
        }

        using X509Chain chain = new();
        // Revocation is checked online over the entire chain with no ignore flags, so an unknown
        // revocation status makes Build fail and the manifest is refused.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
        // Build also fails unless the chain permits code signing.
        chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid(CodeSigningOid));

        try
        {
            // The pin is matched against this same built chain.
            if (!chain.Build(owned) || !MatchesChain(pin, owned, chain))
            {
                LogRefused("update_manifest_signature_invalid", 0);
                return UpdateTrustResult.NotTrusted;
            }
        }
        finally
        {
            // This runs whether or not Build and the pin check passed.
            foreach (X509ChainElement element in chain.ChainElements)
            {
                element.Certificate.Dispose();
            }
        }

        return UpdateTrustResult.Trusted;
    }

    /// <summary>Release-key signature over the manifest under the pinned key (P19.14).</summary>
    public UpdateTrustResult VerifyManifestReleaseKey(
        ReadOnlyMemory<byte> manifestBytes,
        ReadOnlyMemory<byte> signatureBytes,
        string signatureFormat,
        string manifestKeyPin)
    {
        Lanmedor.Update.Trust.ReleaseKeyVerdict verdict = Lanmedor.Update.Trust.ReleaseKeyManifestVerifier.Verify(
            manifestBytes, signatureBytes, signatureFormat, manifestKeyPin);

        if (verdict == Lanmedor.Update.Trust.ReleaseKeyVerdict.Verified)
        {
            return UpdateTrustResult.Trusted;
        }

        // The verdict's numeric value goes in the status field.
        LogRefused("update_manifest_signature_invalid", (int)verdict);
        return UpdateTrustResult.NotTrusted;
    }

    /// <summary>
    /// Match a CMS signer chain against the pin.
    ///
    /// The issuer and root are taken together from the chain the signer was actually built through:
    /// index 0 is the leaf, index 1 the issuer, the last index the root.
    /// </summary>
    public static bool MatchesChain(PublisherPin pin, X509Certificate2 signer, X509Chain chain)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(chain);

        X509ChainElementCollection elements = chain.ChainElements;
        // A one-element chain is a signer with nothing above it.
        if (elements.Count <= 1)
        {
            // Nothing above the signer is available; only the signer itself can be matched.
            return pin.Matches(signer, null, null);
        }

        // Example: with three elements the issuer is index 1 and the root index 2; with two
        // elements, index 1 is both.
        return pin.Matches(signer, elements[1].Certificate, elements[elements.Count - 1].Certificate);
    }

    /// <summary>
    /// WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2 against the embedded signature. The file
    /// has to be opened for read with a share mode that still permits read; we already did. Returns
    /// the signer and the immediate issuer (the publisher-pinned certificate) plus the root.
    /// </summary>
    public static unsafe (X509Certificate2? Signer, X509Certificate2? Intermediate, X509Certificate2? Root)
        VerifyAuthenticode(FileStream file, out int status)
    {
        System.Guid action = WinTrust.GenericVerifyV2;
        // The path stays pinned for both calls, because the close pass reuses data, which still
        // points at fileInfo and the path. The open handle is passed too, so the check reads the
        // file the stream holds.
        fixed (char* pathPointer = file.Name)
        {
            WinTrust.WinTrustFileInfo fileInfo = new()
            {
                CbStruct = (uint)sizeof(WinTrust.WinTrustFileInfo),
                FilePath = (nint)pathPointer,
                File = file.SafeFileHandle.DangerousGetHandle(),
                KnownSubject = 0,
            };

            WinTrust.WinTrustData data = new()
            {
                CbStruct = (uint)sizeof(WinTrust.WinTrustData),
                UiChoice = WinTrust.UiNone,
                RevocationChecks = WinTrust.RevokeWholeChain,
                UnionChoice = WinTrust.ChoiceFile,
                FileInfo = (nint)(&fileInfo),
                StateAction = WinTrust.StateActionVerify,
                ProvFlags = WinTrust.RevocationCheckChain,
            };

            // StateAction=Close releases the provider state from the verify pass, whatever its outcome.
            try
            {
                // Only Success counts; any other status is returned for logging, with no
                // certificates.
                status = WinTrust.WinVerifyTrust(WinTrust.NoWindow, ref action, ref data);
                if (status != WinTrust.Success)
                {
                    return (null, null, null);
                }

                uint chainLength = ChainLength(data.StateData);
                // In a two-certificate chain, index 1 is both issuer and root, read as two
                // separate objects.
                return (CertOf(data.StateData, 0), CertOf(data.StateData, 1), chainLength > 1 ? CertOf(data.StateData, chainLength - 1) : null);
            }
            finally
            {
                // The close pass runs on every path, after the certificates were read. The state
                // data must not be used after it.
                data.StateAction = WinTrust.StateActionClose;
                WinTrust.WinVerifyTrust(WinTrust.NoWindow, ref action, ref data);
            }
        }
    }

    private static uint ChainLength(nint stateData)
    {
        nint signer = SignerOf(stateData);
        // CRYPT_PROVIDER_SGNR starts with a DWORD size and a FILETIME, so the chain count sits at
        // offset 12.
        return signer == 0 ? 0 : unchecked((uint)Marshal.ReadInt32(signer, 12));
    }

    private static X509Certificate2? CertOf(nint stateData, uint index)
    {
        nint signer = SignerOf(stateData);
        nint element = signer == 0 ? 0 : WinTrust.WTHelperGetProvCertFromChain(signer, index);
        if (element == 0)
        {
            return null;
        }

        // CRYPT_PROVIDER_CERT holds a DWORD size, then the certificate context pointer at pointer
        // alignment; hence offset IntPtr.Size.
        nint context = Marshal.ReadIntPtr(element, IntPtr.Size);
        return context == 0 ? null : new X509Certificate2(context);
    }

    private static nint SignerOf(nint stateData)
    {
        nint provider = WinTrust.WTHelperProvDataFromStateData(stateData);
        // This takes signer 0, not a countersigner.
        return provider == 0 ? 0 : WinTrust.WTHelperGetProvSignerFromChain(provider, 0, false, 0);
    }

    /// <summary>
    /// CryptVerifyDetachedMessageSignature. Returns a copy of the signer certificate, or null with the
    /// error code. The native signer context is freed before returning.
    /// </summary>
    private static unsafe X509Certificate2? VerifyCmsDetached(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature, out int error)
    {
        Crypt32.CryptVerifyMessagePara parameters = new()
        {
            CbSize = (uint)sizeof(Crypt32.CryptVerifyMessagePara),
            MsgAndCertEncodingType = Crypt32.X509AsnEncoding | Crypt32.Pkcs7Encoding,
        };

        fixed (byte* signaturePtr = &signature.GetPinnableReference())
        fixed (byte* contentPtr = &content.GetPinnableReference())
        {
            // There is one detached content blob, the manifest, described by one pointer and one
            // length.
            byte** contents = stackalloc byte*[1];
            uint* lengths = stackalloc uint[1];
            contents[0] = contentPtr;
            lengths[0] = (uint)content.Length;
            // Signer index 0 is verified, and its certificate context is returned in signer.
            if (!Crypt32.CryptVerifyDetachedMessageSignature(ref parameters, 0,
                signaturePtr, (uint)signature.Length, 1, contents, lengths, out nint signer))
            {
                error = Marshal.GetLastPInvokeError();
                return null;
            }

            try
            {
                error = 0;
                return signer == 0 ? null : new X509Certificate2(signer);
            }
            finally
            {
                if (signer != 0)
                {
                    // The native context is freed on every path, whether or not a managed
                    // certificate was built from it.
                    Crypt32.CertFreeCertificateContext(signer);
                }
            }
        }
    }

    /// <summary>
    /// Refusals log at Warning under one event id, carrying the code and the native status.
    /// </summary>
    [LoggerMessage(EventId = 14101, Level = LogLevel.Warning,
        Message = "Update trust refused: {Code} (status {Status})")]
    private partial void LogRefused(string code, int status);
}
