using System.Runtime.InteropServices;

namespace Lanmedor.Service.Windows.Native;

/// <summary>msi: read-only queries against an installer database.</summary>
internal static unsafe class Msi
{
    /// <summary><c>ERROR_SUCCESS</c>.</summary>
    public const uint Success = 0;

    /// <summary><c>MSIDBOPEN_READONLY</c>, passed in place of an output path.</summary>
    public static readonly nint MsidbOpenReadOnly = 0;

    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint MsiOpenDatabase(string databasePath, nint persist, out uint database);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [DllImport("msi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint MsiViewExecute(uint view, uint record);

    [DllImport("msi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint MsiViewFetch(uint view, out uint record);

    [DllImport("msi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint MsiViewClose(uint view);

    /// <summary>
    /// Field text into the buffer; <paramref name="length"/> goes in as the buffer's size in
    /// characters and comes back as the text's length without its terminator.
    /// </summary>
    [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint MsiRecordGetString(uint record, uint field, char* value, ref uint length);

    [DllImport("msi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint MsiCloseHandle(uint handle);
}
