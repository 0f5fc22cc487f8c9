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
