using System.Runtime.InteropServices;
using Lanmedor.Contracts.Update;
using Lanmedor.Service.Windows.Native;
using Lanmedor.Update.Abstractions;

namespace Lanmedor.Service.Windows.Update;

/// <summary>
/// Reads the staged MSI's own ProductVersion property.
///
/// The manifest's version is not trusted to say what the package contains. Comparing the running
/// service's version against the manifest's version is not enough either: neither says what the MSI
/// the helper will run actually installs, and a wrong manifest must not strand the machine or run
/// msiexec against an older package.
/// </summary>
public sealed class MsiProductVersionReader : IInstallerVersionReader
{
    private const string VersionQuery = "SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'";
    private const string ChannelQuery = "SELECT `Value` FROM `Property` WHERE `Property`='RpUpdateChannel'";
    private const int MaxValueLength = 64;

    /// <summary>
    /// ProductVersion from the MSI. Null for anything missing, unreadable, or not parseable as a
    /// product version.
    /// </summary>
    public RpProductVersion? ReadProductVersion(string stagedFilePath)
    {
        if (string.IsNullOrEmpty(stagedFilePath) || !File.Exists(stagedFilePath))
        {
            return null;
        }

        string? text = ReadProperty(Path.GetFullPath(stagedFilePath), VersionQuery);
        return RpProductVersion.TryParse(text, out RpProductVersion parsed) ? parsed : null;
    }

    /// <summary>
    /// RpUpdateChannel from the MSI: the channel the staged installer was built for (P19.8, ND19-03).
    /// Null when missing, unreadable or empty.
    /// </summary>
    public string? ReadUpdateChannel(string stagedFilePath)
    {
        if (string.IsNullOrEmpty(stagedFilePath) || !File.Exists(stagedFilePath))
        {
            return null;
        }

        string? text = ReadProperty(Path.GetFullPath(stagedFilePath), ChannelQuery);
        // A blank property counts as absent, so callers never see an empty channel.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static string? ReadProperty(string path, string query)
    {
        // Zero marks a handle never obtained, so the finally block skips whatever an early failure
        // left unopened.
        uint database = 0, view = 0, record = 0;
        try
        {
            // Any failing step yields null, including a Property table with no matching row, where
            // the fetch fails.
            if (Msi.MsiOpenDatabase(path, Msi.MsidbOpenReadOnly, out database) != Msi.Success
                || Msi.MsiDatabaseOpenView(database, query, out view) != Msi.Success
                || Msi.MsiViewExecute(view, 0) != Msi.Success
                || Msi.MsiViewFetch(view, out record) != Msi.Success)
            {
                return null;
            }

            return ReadField(record);
        }
        finally
        {
            Close(record);
            // Handles are released child first: record, then view (closed before its handle goes),
            // then database.
            if (view != 0)
            {
                _ = Msi.MsiViewClose(view);
            }

            Close(view);
            Close(database);
        }
    }

    /// <summary>
    /// Reads field 1 into a stack buffer sized for the longest accepted value plus terminator.
    /// Anything that does not fit, or is longer than the accepted length, is refused.
    /// </summary>
    private static unsafe string? ReadField(uint record)
    {
        // On input the length is the buffer's capacity including the terminator (65); on success
        // the API writes back the character count without it, and a value too long for the buffer
        // makes the call fail rather than truncate.
        Span<char> buffer = stackalloc char[MaxValueLength + 1];
        uint length = (uint)buffer.Length;

        fixed (char* bufferPointer = buffer)
        {
            if (Msi.MsiRecordGetString(record, 1, bufferPointer, ref length) != Msi.Success
                || length > MaxValueLength)
            {
                return null;
            }

            return new string(bufferPointer, 0, (int)length);
        }
    }

    private static void Close(uint handle)
    {
        if (handle != 0)
        {
            _ = Msi.MsiCloseHandle(handle);
        }
    }
}
