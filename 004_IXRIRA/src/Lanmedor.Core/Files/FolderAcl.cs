namespace Lanmedor.Core;

/// <summary>One access-control entry of a folder, as data: the SID, allow or deny, the numeric
/// access mask, and whether it applies to the folder itself and to its children.</summary>
public sealed record FolderAce(string Sid, bool Allow, uint AccessMask, bool AppliesToFolder, bool AppliesToChildren);

/// <summary>The DACL a folder must carry: its entries, and whether inheritance is cut and the
/// existing entries reset first.</summary>
public sealed record FolderAclTarget(string Directory, bool ResetAndProtect, IReadOnlyList<FolderAce> Aces);

/// <summary>Reads the DACL of a folder, explicit and inherited entries, or null when it cannot be read.</summary>
public interface IFolderAclReader
{
    IReadOnlyList<FolderAce>? ReadDacl(string directory);
}

/// <summary>How applying a <see cref="FolderAclTarget"/> ended.</summary>
public enum FolderAclWriteOutcome
{
    /// <summary>The DACL was written.</summary>
    Succeeded,

    /// <summary>The folder is not a local directory whose DACL this machine controls (a share).</summary>
    Unsupported,

    /// <summary>The folder is a protected system or synchronised folder; it was left alone.</summary>
    CloudControlled,

    /// <summary>The write failed.</summary>
    Failed,
}

/// <summary>Writes the DACL a folder must carry.</summary>
public interface IFolderAclWriter
{
    /// <summary>The folders whose DACL is never rewritten (system and profile folders).</summary>
    IReadOnlyList<string> ProtectedFolders { get; }

    FolderAclWriteOutcome Apply(FolderAclTarget target);
}

/// <summary>A stable text of a DACL, so a change proposed against one reading can see that the
/// folder's rights moved before it is applied. An unreadable DACL has its own fingerprint.</summary>
public static class FolderAclFingerprint
{
    public static string Of(IReadOnlyList<FolderAce>? aces)
    {
        if (aces is null)
        {
            return "unreadable";
        }

        var canonical = string.Join('\n', aces
            .Select(a => $"{a.Sid}|{(a.Allow ? 'A' : 'D')}|{a.AccessMask:x8}|{(a.AppliesToFolder ? 1 : 0)}{(a.AppliesToChildren ? 1 : 0)}")
            .Order(StringComparer.Ordinal));
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
    }
}
