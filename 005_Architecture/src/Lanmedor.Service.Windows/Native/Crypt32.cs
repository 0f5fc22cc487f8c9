using System.Runtime.InteropServices;

namespace Lanmedor.Service.Windows.Native;

/// <summary>crypt32: verifying a detached PKCS #7 signature and releasing the signer's context.</summary>
internal static unsafe class Crypt32
{
    /// <summary><c>X509_ASN_ENCODING</c>.</summary>
    public const uint X509AsnEncoding = 0x0000_0001;

    /// <summary><c>PKCS_7_ASN_ENCODING</c>.</summary>
    public const uint Pkcs7Encoding = 0x0001_0000;

    /// <summary>
    /// <c>CRYPT_VERIFY_MESSAGE_PARA</c>. With no signer callback the signer certificate is taken
    /// from the certificates the message carries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CryptVerifyMessagePara
    {
        public uint CbSize;
        public uint MsgAndCertEncodingType;
        public nint CryptProv;
        public nint GetSignerCertificate;
        public nint GetArg;
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool CryptVerifyDetachedMessageSignature(
        ref CryptVerifyMessagePara verifyPara,
        uint signerIndex,
        byte* detachedSignBlob,
        uint detachedSignBlobLength,
        uint toBeSignedCount,
        byte** toBeSigned,
        uint* toBeSignedLengths,
        out nint signerCertificate);

    [DllImport("crypt32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern bool CertFreeCertificateContext(nint certificateContext);
}
