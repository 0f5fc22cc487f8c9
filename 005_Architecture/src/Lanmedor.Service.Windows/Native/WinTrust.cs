using System.Runtime.InteropServices;

namespace Lanmedor.Service.Windows.Native;

/// <summary>wintrust: Authenticode verification of a file and the provider data it leaves behind.</summary>
internal static class WinTrust
{
    /// <summary><c>WINTRUST_ACTION_GENERIC_VERIFY_V2</c>.</summary>
    public static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary><c>INVALID_HANDLE_VALUE</c> as the window: there is no interactive user.</summary>
    public static readonly nint NoWindow = -1;

    /// <summary><c>ERROR_SUCCESS</c>.</summary>
    public const int Success = 0;

    /// <summary><c>WTD_UI_NONE</c>.</summary>
    public const uint UiNone = 2;

    /// <summary><c>WTD_REVOKE_WHOLECHAIN</c>.</summary>
    public const uint RevokeWholeChain = 1;

    /// <summary><c>WTD_CHOICE_FILE</c>.</summary>
    public const uint ChoiceFile = 1;

    /// <summary><c>WTD_STATEACTION_VERIFY</c>: the state data is kept until a close.</summary>
    public const uint StateActionVerify = 1;

    /// <summary><c>WTD_STATEACTION_CLOSE</c>.</summary>
    public const uint StateActionClose = 2;

    /// <summary><c>WTD_REVOCATION_CHECK_CHAIN</c>.</summary>
    public const uint RevocationCheckChain = 0x0000_0040;

    /// <summary><c>WINTRUST_FILE_INFO</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WinTrustFileInfo
    {
        public uint CbStruct;
        public nint FilePath;
        public nint File;
        public nint KnownSubject;
    }

    /// <summary><c>WINTRUST_DATA</c>, with the file choice of its union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WinTrustData
    {
        public uint CbStruct;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);

    /// <summary>The <c>CRYPT_PROVIDER_DATA</c> behind the state handle of a verify pass.</summary>
    [DllImport("wintrust.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern nint WTHelperProvDataFromStateData(nint stateData);

    /// <summary>A <c>CRYPT_PROVIDER_SGNR</c> of the provider data.</summary>
    [DllImport("wintrust.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern nint WTHelperGetProvSignerFromChain(
        nint providerData,
        uint signerIndex,
        bool counterSigner,
        uint counterSignerIndex);

    /// <summary>A <c>CRYPT_PROVIDER_CERT</c> of a signer's chain; index 0 is the signer.</summary>
    [DllImport("wintrust.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern nint WTHelperGetProvCertFromChain(nint signer, uint certificateIndex);
}
