using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Lanmedor.Core;
using Lanmedor.FileContract;
using Lanmedor.Service.Windows.Native;
using Lanmedor.Settings;

namespace Lanmedor.Service.Windows.Disk;

public sealed class WindowsFolderAclWriter : IFolderAclWriter
{
    private const uint FileReadAttributes = 0x0000_0080;
    private const uint SynchronizeAccess = 0x0010_0000;
    private const uint ShareAll = 0x1 | 0x2 | 0x4;
    private const uint OpenExisting = 3;
    private const uint FlagBackupSemantics = 0x0200_0000;
    private const uint VolumeNameDos = 0;

    private readonly IRootDriveProbe _drives;

    public WindowsFolderAclWriter(IRootDriveProbe drives)
    {
        _drives = drives ?? throw new ArgumentNullException(nameof(drives));
        // The list is read once, at construction, so later registry or folder changes are not
        // seen.
        ProtectedFolders = SystemFolders();
    }

    public IReadOnlyList<string> ProtectedFolders { get; }

    /// <remarks>
    /// Only an existing local directory that is not a reparse point, resolves to its own name and
    /// is not a protected system folder gets its DACL written. Only allow entries are added.
    /// </remarks>
    public FolderAclWriteOutcome Apply(FolderAclTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // A non-local path is refused before anything on disk is touched.
        if (!IsLocal(target.Directory))
            return FolderAclWriteOutcome.Unsupported;

        try
        {
            var info = new DirectoryInfo(target.Directory);

            // A missing folder or a reparse point is Unsupported. A link higher up the path is
            // caught by the resolved-path test below.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return FolderAclWriteOutcome.Unsupported;

            // The path is trimmed like ResolvedPath's result so the two compare equal: "C:\Data\"
            // becomes "C:\Data".
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.Directory));

            // A folder whose resolved path differs from its name is reached through a link and is
            // refused, as is a protected system folder.
            if (!string.Equals(ResolvedPath(full), full, StringComparison.OrdinalIgnoreCase)
                || ErpAclPlan.IsProtectedRoot(full, ProtectedFolders))
                return FolderAclWriteOutcome.CloudControlled;

            // Reset starts from an empty descriptor, dropping every existing entry. Otherwise the
            // folder's current access rules are kept and the new ones are added to them.
            var security = target.ResetAndProtect ? new DirectorySecurity() : info.GetAccessControl(AccessControlSections.Access);

            // Protection cuts inheritance from the parent and keeps none of the inherited entries.
            if (target.ResetAndProtect)
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // Deny entries in the target are skipped and never written.
            foreach (var ace in target.Aces.Where(a => a.Allow))
            {
                var inheritance = ace.AppliesToChildren
                    ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                    : InheritanceFlags.None;

                // InheritOnly keeps the entry off the folder itself, so it reaches children only
                // through inheritance.
                var propagation = ace.AppliesToFolder ? PropagationFlags.None : PropagationFlags.InheritOnly;

                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(ace.Sid),
                    (FileSystemRights)ace.AccessMask,
                    inheritance,
                    propagation,
                    AccessControlType.Allow));
            }

            // The descriptor is written once, after every rule is built, so a bad SID or mask
            // throws before anything changes.
            info.SetAccessControl(security);

            return FolderAclWriteOutcome.Succeeded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Only the listed exception types become Failed; any other propagates to the caller.
            return FolderAclWriteOutcome.Failed;
        }
    }

    /// <remarks>
    /// The folder's final path as its handle reports it, without the <c>\\?\</c> prefix and
    /// without a trailing separator.
    /// </remarks>
    private static unsafe string ResolvedPath(string path)
    {
        // Backup semantics is what lets CreateFile open a directory; the access requested is
        // attribute reads only.
        using var handle = Kernel32.CreateFile(
            path,
            FileReadAttributes | SynchronizeAccess,
            ShareAll,
            IntPtr.Zero,
            OpenExisting,
            FlagBackupSemantics,
            IntPtr.Zero);

        if (handle.IsInvalid)
            throw new IOException("The folder could not be opened.", Marshal.GetLastPInvokeError());

        var buffer = new char[1024];
        uint length;

        fixed (char* chars = buffer)
            length = Kernel32.GetFinalPathNameByHandle(handle, chars, (uint)buffer.Length, VolumeNameDos);

        // When the buffer is too small the return value counts the terminator, so 1024 or more
        // means the path did not fit. That case throws rather than retrying.
        if (length == 0 || length >= buffer.Length)
            throw new IOException("The folder's path could not be resolved.");

        var resolved = new string(buffer, 0, (int)length);

        // Example: "\\?\C:\Data" becomes "C:\Data".
        return Path.TrimEndingDirectorySeparator(
            resolved.StartsWith(@"\\?\", StringComparison.Ordinal) ? resolved[4..] : resolved);
    }

    private static string[] SystemFolders()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string? users = null;

        try
        {
            // A missing key or value leaves users null for the fallback below.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

            if (key?.GetValue("ProfilesDirectory") is string value)
                users = Environment.ExpandEnvironmentVariables(value);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            users = null;
        }

        // Fallback example: a Windows folder of "C:\Windows" gives "C:\Users".
        users ??= Path.GetPathRoot(windows) is { Length: > 0 } root
            ? Path.Join(root, "Users")
            : null;

        // GetFolderPath returns an empty string for an unavailable folder, and users may be null.
        // Both are dropped, and case-only duplicates collapse into one entry.
        return new[]
        {
            windows,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            users,
        }
        .OfType<string>()
        .Where(p => p.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }

    /// <remarks>
    /// A UNC path is regarded as remote; a drive-letter path is local only when its drive is
    /// classified as local.
    /// </remarks>
    internal bool IsLocal(string path)
    {
        // UNC paths are refused in either slash form.
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            return false;

        // Only a path starting "X:\" or "X:/" qualifies, so "C:" alone and drive-relative "C:data"
        // are refused. The letter is upper-cased before it is classified.
        return path is [var drive, ':', '\\' or '/', ..]
            && char.IsAsciiLetter(drive)
            && _drives.Classify(char.ToUpperInvariant(drive)) == RootDriveKind.Local;
    }
}
