/*
 * Opens the Windows directory object picker over the computer's joined domain and turns each
 * picked user or group into a PickedAccount carrying its SID string, name and kind. IsAvailable
 * asks NetGetJoinInformation once, when the object is built. Pick checks it, lays out the native
 * DSOP init structures in unmanaged memory, shows the dialog owned by the app's active window, and
 * hands the returned data object to Read. Read locks the DS_SELECTION_LIST inside that data
 * object, takes the objectSid each entry fetched, and keeps only user and group entries. Each
 * unmanaged block Pick allocates is recorded, and its finally frees them on every way out.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Windows;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using System.Windows.Interop;
using Lanmedor.Core;
using Lanmedor.Tray.Core.Access;

namespace Lanmedor.Tray;

/// <summary>
/// The Windows object picker over the joined domain: the person picks users or groups there, and
/// each pick comes back with its SID. Available only on a domain-joined computer; a cancel, a pick
/// without a SID, or any failure gives no account.
/// </summary>
internal sealed partial class WindowsDomainAccountPicker : IDomainAccountPicker
{
    /// <summary>
    /// The scope, filter and option values written into ScopeInitInfo and InitInfo, as the native
    /// picker reads those fields.
    /// </summary>
    private const uint ScopeUplevelJoinedDomain = 0x2;
    private const uint ScopeDownlevelJoinedDomain = 0x4;
    private const uint ScopeFlagStartingScope = 0x1;
    private const uint FilterUsers = 0x2;
    private const uint FilterUniversalGroupsSe = 0x20;
    private const uint FilterGlobalGroupsSe = 0x80;
    private const uint FilterDomainLocalGroupsSe = 0x200;
    private const uint DownlevelFilterUsers = 0x80000001;
    private const uint DownlevelFilterGlobalGroups = 0x80000004;
    private const uint FlagMultiSelect = 0x1;
    private const int NetSetupDomainName = 3;
    /// <summary>
    /// The picker's data object carries its selection list under this registered format; Read
    /// registers the name to get the format number it asks GetData for.
    /// </summary>
    private const string SelectionListFormat = "CFSTR_DSOP_DS_SELECTION_LIST";
    /// <summary>
    /// The one attribute the picker is asked to fetch; Read expects it as the single fetched value
    /// of each entry.
    /// </summary>
    private const string SidAttribute = "objectSid";

    /// <summary>
    /// Class ID used to find the picker's COM type; when no type is registered under it, Pick
    /// returns no accounts.
    /// </summary>
    private static readonly Guid PickerClass = new("17D6CCD8-3B7B-11D2-B9E0-00C04FD8DBF7");

    /// <summary>
    /// Computed once, when the picker is built, so a later join or unjoin is not seen by this
    /// instance.
    /// </summary>
    public bool IsAvailable { get; } = DomainJoined();

    public IReadOnlyList<PickedAccount> Pick(bool multiSelect, bool groupsOnly)
    {
        if (!IsAvailable || Type.GetTypeFromCLSID(PickerClass) is not { } type)
        {
            return [];
        }

        // Each unmanaged block goes in here as soon as it is allocated, so the finally frees all
        // of them, on the early returns too.
        var allocations = new List<nint>();
        object? picker = null;
        try
        {
            picker = Activator.CreateInstance(type);
            if (picker is not IDsObjectPicker dialog)
            {
                return [];
            }

            // Groups are always offered; users are added to both the uplevel and the downlevel
            // filter only when groupsOnly is false.
            uint groups = FilterUniversalGroupsSe | FilterGlobalGroupsSe | FilterDomainLocalGroupsSe;
            var scope = new ScopeInitInfo
            {
                Size = (uint)Marshal.SizeOf<ScopeInitInfo>(),
                Type = ScopeUplevelJoinedDomain | ScopeDownlevelJoinedDomain,
                Scope = ScopeFlagStartingScope,
                UplevelBothModes = groupsOnly ? groups : groups | FilterUsers,
                Downlevel = groupsOnly ? DownlevelFilterGlobalGroups : DownlevelFilterGlobalGroups | DownlevelFilterUsers,
            };
            nint scopes = Allocate(allocations, Marshal.SizeOf<ScopeInitInfo>());
            // fDeleteOld is false because the block is fresh and holds no earlier structure to
            // free.
            Marshal.StructureToPtr(scope, scopes, false);
            nint attributeName = Marshal.StringToHGlobalUni(SidAttribute);
            allocations.Add(attributeName);
            // A one-element array of string pointers, matching AttributeCount 1: the picker reads
            // AttributeNames as an array of name pointers.
            nint attributes = Allocate(allocations, nint.Size);
            Marshal.WriteIntPtr(attributes, attributeName);

            // Without FlagMultiSelect in Options the picker allows a single pick.
            var init = new InitInfo
            {
                Size = (uint)Marshal.SizeOf<InitInfo>(),
                ScopeCount = 1,
                Scopes = scopes,
                Options = multiSelect ? FlagMultiSelect : 0,
                AttributeCount = 1,
                AttributeNames = attributes,
            };
            // A negative HRESULT from Initialize, a cancel (InvokeDialog returns S_FALSE rather
            // than zero) or a missing data object each give no accounts.
            if (dialog.Initialize(ref init) < 0 || dialog.InvokeDialog(OwnerWindow(), out IDataObject? selection) != 0 || selection is null)
            {
                return [];
            }

            return Read(selection);
        }
        catch (COMException)
        {
            // COM errors from creating, initializing or showing the picker, and from GetData
            // inside Read, end as no accounts; other exceptions pass on.
            return [];
        }
        finally
        {
            if (picker is not null)
            {
                // Released only after Read has copied everything it needs out of the selection
                // into managed objects.
                Marshal.ReleaseComObject(picker);
            }

            allocations.ForEach(Marshal.FreeHGlobal);
        }
    }

    private static nint Allocate(List<nint> allocations, int size)
    {
        nint memory = Marshal.AllocHGlobal(size);
        allocations.Add(memory);
        return memory;
    }

    private static nint OwnerWindow()
    {
        // The app's active window owns the dialog; with none active, a zero handle is passed.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(static w => w.IsActive);
        return owner is null ? 0 : new WindowInteropHelper(owner).Handle;
    }

    /// <summary>The picks of a DS_SELECTION_LIST, each with the SID its fetched attribute carries.</summary>
    private static List<PickedAccount> Read(IDataObject selection)
    {
        // The selection list travels in an HGLOBAL; lindex -1 asks for all of the data.
        var format = new FORMATETC
        {
            cfFormat = (short)RegisterClipboardFormatW(SelectionListFormat),
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            lindex = -1,
            tymed = TYMED.TYMED_HGLOBAL,
        };
        selection.GetData(ref format, out STGMEDIUM medium);
        var picked = new List<PickedAccount>();
        try
        {
            // GlobalLock gives a pointer into the medium's memory; zero means it could not be
            // read, and the empty list is returned.
            nint list = GlobalLock(medium.unionmember);
            if (list == 0)
            {
                return picked;
            }

            try
            {
                // DS_SELECTION_LIST starts with two 32-bit counts, the items and the fetched
                // attributes per item, so the first DS_SELECTION lies 8 bytes in and each next one
                // is size bytes further, size including any padding of the layout.
                int count = Marshal.ReadInt32(list);
                int size = Marshal.SizeOf<DsSelection>();
                for (int i = 0; i < count; i++)
                {
                    var item = Marshal.PtrToStructure<DsSelection>(list + 8 + (i * size));
                    // With one attribute requested, FetchedAttributes points at a single VARIANT
                    // holding the objectSid bytes; an entry without it, or with an empty array, is
                    // skipped.
                    if (item.FetchedAttributes == 0
                        || Marshal.GetObjectForNativeVariant(item.FetchedAttributes) is not byte[] sid
                        || sid.Length == 0)
                    {
                        continue;
                    }

                    // Any class other than user or group gives no kind, and that entry is dropped.
                    LocalAccountKind? kind = Marshal.PtrToStringUni(item.Class) switch
                    {
                        "user" => LocalAccountKind.User,
                        "group" => LocalAccountKind.Group,
                        _ => null,
                    };
                    if (kind is { } k)
                    {
                        // The SID bytes become their string form; a missing name becomes an empty
                        // string.
                        picked.Add(new PickedAccount(new SecurityIdentifier(sid, 0).Value, Marshal.PtrToStringUni(item.Name) ?? string.Empty, k));
                    }
                }
            }
            finally
            {
                // Unlocked in a finally, so the block is released even when reading an entry
                // throws.
                GlobalUnlock(medium.unionmember);
            }
        }
        finally
        {
            // After GetData the medium belongs to the caller; ReleaseStgMedium frees the HGLOBAL
            // it holds.
            ReleaseStgMedium(ref medium);
        }

        return picked;
    }

    private static bool DomainJoined()
    {
        // A null server asks about this computer; a nonzero result is a failure and counts as not
        // joined.
        if (NetGetJoinInformation(null, out nint name, out int status) != 0)
        {
            return false;
        }

        // Only the join status is needed, so the returned name buffer is freed at once.
        NetApiBufferFree(name);
        return status == NetSetupDomainName;
    }

    /// <summary>DSOP_SCOPE_INIT_INFO, its filter flags inlined.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScopeInitInfo
    {
        /// <summary>
        /// Field order and types must match the native structure, since StructureToPtr copies it as
        /// laid out here; fields not set in Pick stay zero.
        /// </summary>
        public uint Size;
        public uint Type;
        public uint Scope;
        public uint UplevelBothModes;
        public uint UplevelMixedModeOnly;
        public uint UplevelNativeModeOnly;
        public uint Downlevel;
        public nint DcName;
        public nint AdsPath;
        public int Result;
    }

    /// <summary>DSOP_INIT_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InitInfo
    {
        public uint Size;
        public nint TargetComputer;
        public uint ScopeCount;
        public nint Scopes;
        public uint Options;
        public uint AttributeCount;
        public nint AttributeNames;
    }

    /// <summary>DS_SELECTION.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DsSelection
    {
        /// <summary>
        /// Read only through PtrToStructure over the locked list; its strings are copied to managed
        /// ones before the block is unlocked.
        /// </summary>
        public nint Name;
        public nint AdsPath;
        public nint Class;
        public nint Upn;
        public nint FetchedAttributes;
        public uint ScopeType;
    }

    /// <summary>
    /// Only the two methods used here are declared, in vtable order after IUnknown; PreserveSig
    /// keeps the HRESULTs as return values so Pick can tell a cancel from a pick.
    /// </summary>
    [ComImport]
    [Guid("0C87E64E-3B7A-11D2-B9E0-00C04FD8DBF7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDsObjectPicker
    {
        [PreserveSig]
        int Initialize(ref InitInfo info);

        [PreserveSig]
        int InvokeDialog(nint parent, out IDataObject? selection);
    }

    /// <summary>
    /// Gives the same number on each call for the same name, so Read can call it every time.
    /// </summary>
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint RegisterClipboardFormatW(string format);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalLock(nint memory);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalUnlock(nint memory);

    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int NetGetJoinInformation(string? server, out nint name, out int status);

    [LibraryImport("netapi32.dll")]
    private static partial int NetApiBufferFree(nint buffer);
}
