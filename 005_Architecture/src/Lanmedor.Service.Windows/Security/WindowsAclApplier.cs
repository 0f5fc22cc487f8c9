using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Lanmedor.Engine;

namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// Admin/System-only ACLs for the managed data tree. The root is secured
/// first and its children reset after, so an existing dangerous ACE can
/// never be inherited before its own subtree is made safe.
/// </summary>
public sealed class WindowsAclApplier : IAclApplier
{
    public const string ReparsePointCode = "data_root_reparse_point";

    // GENERIC_ALL has no named FileSystemRights member.
    public const FileSystemRights ParentDangerousRights = (FileSystemRights)0x10000000 | FileSystemRights.TakeOwnership | FileSystemRights.ChangePermissions | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles;

    public static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    public static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    public static readonly SecurityIdentifier CreatorOwner = new(WellKnownSidType.CreatorOwnerSid, null);

    private const InheritanceFlags Inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    public void Apply(DataRootLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        RefuseReparsePoint(Path.GetDirectoryName(layout.Root));

        var root = new DirectoryInfo(layout.Root);
        root.Create();
        RefuseReparsePoint(root.FullName);
        var exact = HasExpectedSecurity(root.GetAccessControl());
        if (!exact)
        {
            root.SetAccessControl(ProtectedSecurity());
            ResetChildren(root);
        }

        foreach (var relative in new[] { Path.GetFileName(layout.SecretsDirectory), "quarantine" })
        {
            var directory = new DirectoryInfo(Path.Join(layout.Root, relative));
            directory.Create();
            RefuseReparsePoint(directory.FullName);
            if (!exact || !HasExpectedSecurity(directory.GetAccessControl()))
            {
                directory.SetAccessControl(ProtectedSecurity());
            }
        }
    }

    /// <summary>
    /// Returns false when the parent already has a trusted owner and no
    /// untrusted principal holds dangerous rights on it; otherwise secures the
    /// parent and returns true. This is an install/repair operation, never a
    /// runtime permission elevation source.
    /// </summary>
    public static bool SecureParent(DataRootLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var parentPath = Path.GetDirectoryName(layout.Root);
        if (string.IsNullOrEmpty(parentPath))
        {
            return false;
        }

        var parent = new DirectoryInfo(parentPath);
        parent.Create();
        RefuseReparsePoint(parent.FullName);
        var current = parent.GetAccessControl();
        if (DataRootTrustGuard.IsTrustedOwner(current.GetOwner(typeof(SecurityIdentifier))?.Value)
            && !current.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(IsDangerousForParent))
        {
            return false;
        }

        var security = parent.GetAccessControl();
        // Hand the parent to Administrators, keep the inherited rules as
        // explicit ones, and strip the dangerous rights from untrusted
        // principals while keeping the rest of their rights.
        security.SetOwner(Administrators);
        security.SetAccessRuleProtection(true, true);
        foreach (var rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Where(IsDangerousForParent).ToList())
        {
            security.RemoveAccessRuleSpecific(rule);
            var retainedRights = rule.FileSystemRights & ~ParentDangerousRights;
            if (retainedRights != 0)
            {
                security.AddAccessRule(new FileSystemAccessRule(rule.IdentityReference, retainedRights, rule.InheritanceFlags, rule.PropagationFlags, AccessControlType.Allow));
            }
        }

        parent.SetAccessControl(security);
        return true;
    }

    private static bool IsDangerousForParent(FileSystemAccessRule rule)
        => rule.AccessControlType == AccessControlType.Allow
            && (rule.FileSystemRights & ParentDangerousRights) != 0
            && !DataRootTrustGuard.IsTrustedOwner(rule.IdentityReference.Value)
            && !CreatorOwner.Equals(rule.IdentityReference);

    public static bool HasExpectedSecurity(FileSystemSecurity security)
    {
        ArgumentNullException.ThrowIfNull(security);
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        if (!security.AreAccessRulesProtected || (!Administrators.Equals(owner) && !LocalSystem.Equals(owner)))
        {
            return false;
        }

        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
        return rules.Count == 2
            && rules.All(rule => rule.AccessControlType == AccessControlType.Allow
                                 && rule.FileSystemRights == FileSystemRights.FullControl
                                 && rule.InheritanceFlags == Inherit
                                 && rule.PropagationFlags == PropagationFlags.None
                                 && rule.IsInherited == false)
            && rules.Any(rule => LocalSystem.Equals(rule.IdentityReference))
            && rules.Any(rule => Administrators.Equals(rule.IdentityReference));
    }

    private static DirectorySecurity ProtectedSecurity()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(Administrators);
        security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    private static void ResetChildren(DirectoryInfo directory)
    {
        // Enumerate one level at a time and refuse reparse points, so a
        // junction is never followed; each level is reset before recursing.
        var options = new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
        foreach (var entry in directory.EnumerateFileSystemInfos("*", options))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidOperationException(ReparsePointCode);
            }

            if (entry is DirectoryInfo childDirectory)
            {
                var security = new DirectorySecurity();
                security.SetOwner(Administrators);
                security.SetAccessRuleProtection(false, false);
                childDirectory.SetAccessControl(security);
                ResetChildren(childDirectory);
            }
            else if (entry is FileInfo file)
            {
                var security = new FileSecurity();
                security.SetOwner(Administrators);
                security.SetAccessRuleProtection(false, false);
                file.SetAccessControl(security);
            }
        }
    }

    private static void RefuseReparsePoint(string? path)
    {
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path) && new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidOperationException(ReparsePointCode);
        }
    }
}
