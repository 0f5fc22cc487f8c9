/*
 * Reads a folder's DACL through DirectoryInfo and turns each file system rule into a FolderAce.
 * Failures of the kinds listed in the catch yield null instead of an exception.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Lanmedor.Core;

namespace Lanmedor.Service.Windows.Disk;

/// <summary>
/// The DACL of a folder, read as a list of entries, explicit and inherited, or null when it
/// cannot be read.
/// </summary>
public sealed class WindowsFolderAclReader : IFolderAclReader
{
    public IReadOnlyList<FolderAce>? ReadDacl(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);

        try
        {
            var info = new DirectoryInfo(directory);
            var dacl = info.GetAccessControl(AccessControlSections.Access);

            // The two true arguments include both explicit and inherited rules. Identities come
            // back as SIDs rather than account names.
            var entries = dacl.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>()
                .Select(ToAce);

            // A DACL that holds no rules gives an empty list, not null.
            return [.. entries];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public static FolderAce ToAce(FileSystemAccessRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // An inherit-only entry governs children but not the folder itself, so AppliesToFolder is
        // false for it.
        var inheritOnly = (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0;

        return new FolderAce(
            rule.IdentityReference.Value,
            rule.AccessControlType == AccessControlType.Allow,
            (uint)rule.FileSystemRights,
            AppliesToFolder: !inheritOnly,
            AppliesToChildren: rule.InheritanceFlags != InheritanceFlags.None
        );
    }
}
