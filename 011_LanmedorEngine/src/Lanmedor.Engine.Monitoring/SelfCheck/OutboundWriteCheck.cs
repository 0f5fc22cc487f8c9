using Lanmedor.Contracts;

using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.FileContract;

namespace Lanmedor.Engine.Monitoring.SelfCheck;

/// <summary>
/// The self-check probe: does a broad trustee - Everyone, Builtin\Users, Authenticated Users - hold
/// write-class access on any of the outbound folders?
///
/// <para>Inheritance is effective: an ACE counts when its scope - the folder itself, or new
/// children - reaches the folder being judged.</para>
///
/// <para>Deny wins, per trustee, among the ACEs that reach the folder: a Deny for the very same
/// trustee, or for Everyone, overrides its Allows.</para>
///
/// <para>WriteData and AppendData are the directory rights FILE_ADD_FILE and
/// FILE_ADD_SUBDIRECTORY. WRITE_OWNER is counted: owners can rewrite the DACL. WRITE_DAC is counted
/// too, as it allows the DACL itself to be broadened.</para>
/// </summary>
public static class OutboundWriteCheck
{
    /// <summary>S-1-1-0.</summary>
    public const string Everyone = "S-1-1-0";

    /// <summary>S-1-5-32-545.</summary>
    public const string BuiltinUsers = "S-1-5-32-545";

    /// <summary>S-1-5-11.</summary>
    public const string AuthenticatedUsers = "S-1-5-11";

    // Windows access-mask bits; numeric, so the net10.0 side needs no ACL assembly reference.
    private const uint WriteData = 0x0000_0002;        // FILE_ADD_FILE
    private const uint AppendData = 0x0000_0004;       // FILE_ADD_SUBDIRECTORY
    private const uint WriteDac = 0x0004_0000;
    private const uint WriteOwner = 0x0008_0000;
    private const uint GenericAll = 0x1000_0000;
    private const uint GenericWrite = 0x4000_0000;

    /// <summary>The write-class effective bits: DAC, owner, and every write-data/append form.</summary>
    public const uint WriteClass = WriteDac | WriteOwner | WriteData | AppendData;

    private static readonly string[] BroadTrustees = [Everyone, BuiltinUsers, AuthenticatedUsers];

    /// <summary>
    /// True when an outbound folder that exists - the root, each module folder and each per-DIC
    /// folder - grants a broad trustee any write-class access. Absent folders are not broad and are
    /// not judged.
    /// </summary>
    public static bool IsTooBroad(FileContractLayout layout, IRpFileSystem fs, IFolderAclReader reader)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(reader);
        // Any stops at the first broad folder, and DirectoryExists is evaluated lazily, so later
        // folders are neither probed nor read.
        return Folders(layout)
            .Where(fs.DirectoryExists)
            .Any(folder =>
            {
                // A folder whose dacl reads as null is counted as not broad.
                var dacl = reader.ReadDacl(folder);
                return dacl is not null && GrantsBroadWrite(dacl);
            });
    }

    /// <summary>
    /// The pure core: whether a captured container dacl grants any broad trustee write-class
    /// access, after inheritance and Deny ACEs are accounted.
    /// </summary>
    public static bool GrantsBroadWrite(IReadOnlyList<FolderAce> dacl)
    {
        ArgumentNullException.ThrowIfNull(dacl);
        // The two scopes are judged apart, so a Deny that reaches only new children does not
        // cancel an Allow on the folder itself. Allow Everyone WriteData on the folder plus Deny
        // Everyone on children still gives 0x2 for the folder scope, so the result is true.
        return BroadTrustees.Any(sid => Effective(dacl, sid, folderScope: true) is not 0
                                        || Effective(dacl, sid, folderScope: false) is not 0);
    }

    // Allow minus Deny over the ACEs whose scope is the folder itself, or else its new children.
    private static uint Effective(IReadOnlyList<FolderAce> dacl, string sid, bool folderScope)
    {
        uint allow = 0, deny = 0;
        foreach (var ace in dacl)
        {
            // An ACE with neither scope flag never counts, whether it allows or denies.
            if (folderScope ? !ace.AppliesToFolder : !ace.AppliesToChildren)
                continue;
            var bits = Map(ace.AccessMask);
            // An Allow counts only for its own SID, while a Deny counts for its own SID or for
            // Everyone. A Deny for Builtin\Users does not cancel an Allow for Authenticated Users.
            if (ace.Allow && string.Equals(ace.Sid, sid, StringComparison.Ordinal))
                allow |= bits;
            else if (!ace.Allow && (string.Equals(ace.Sid, sid, StringComparison.Ordinal)
                                    || string.Equals(ace.Sid, Everyone, StringComparison.Ordinal)))
                deny |= bits;
        }
        // An Allow of GenericAll maps to 0xC0006. A Deny of WriteDac removes 0x40000 and leaves
        // 0x80006, which is still broad.
        return allow & ~deny & WriteClass;
    }

    // Generic rights carry their write-class reading; everything else serves its own bit.
    private static uint Map(uint mask)
    {
        // Deny masks go through the same mapping, so a Deny of GenericWrite cancels WriteData and
        // AppendData but not WriteDac or WriteOwner.
        var bits = mask & WriteClass;
        if ((mask & GenericAll) != 0)
            bits |= WriteClass;
        if ((mask & GenericWrite) != 0)
            bits |= WriteData | AppendData;
        return bits;
    }

    private static IEnumerable<string> Folders(FileContractLayout layout)
    {
        var outbound = layout.MasterDirectory(MasterFolder.Outbound);
        yield return outbound;
        // Materialised because the branch list is enumerated twice below.
        var branches = layout.Companies.SelectMany(c => c.Branches).ToList();
        // Distinct makes each module folder appear once, however many branches share it.
        foreach (var module in branches.Select(static b => b.Module).Distinct())
            yield return Path.Join(outbound, module.ToWire());
        foreach (var branch in branches)
            yield return Path.Join(outbound, branch.Module.ToWire(), branch.Dic);
    }
}
