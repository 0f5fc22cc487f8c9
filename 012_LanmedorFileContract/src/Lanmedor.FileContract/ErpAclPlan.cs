using System.Text;
using System.Text.RegularExpressions;
using Lanmedor.Core;

namespace Lanmedor.FileContract;

/// <summary>
/// The ERP master folder ACL plan: the folders, the inheritance break, the ACEs for
/// SYSTEM, Administrators, the RP computer accounts and the ERP users group, the
/// per-branch <c>OUTBOUND\&lt;module&gt;\&lt;DIČ&gt;</c> grants and the share ACL.
/// It also describes the DACLs that must be read back once the plan has been applied.
/// </summary>
public static partial class ErpAclPlan
{
    /// <summary>SYSTEM.</summary>
    public const string SystemSid = "S-1-5-18";

    /// <summary>Builtin Administrators.</summary>
    public const string AdministratorsSid = "S-1-5-32-544";

    /// <summary>Full control (FILE_ALL_ACCESS).</summary>
    public const uint FullControl = 0x001F01FF;

    /// <summary>Modify.</summary>
    public const uint Modify = 0x0013_01BF;

    /// <summary>ReadAndExecute.</summary>
    public const uint ReadAndExecute = 0x0012_00A9;

    /// <summary>Every right that writes, appends, deletes, or changes the DACL or the
    /// owner, including GENERIC_WRITE and GENERIC_ALL.</summary>
    public const uint WriteMask = 0x500D_0156;

    /// <summary>
    /// Builds the step list in the order in which it is printed and applied.
    /// </summary>
    /// <param name="erpRoot">The ERP corpus root.</param>
    /// <param name="erpUsersGroup">The ERP users group as it appears in the DACL.</param>
    /// <param name="rpComputerAccounts">The RP computer account(s), each written as it must
    /// appear in the DACL (ending in <c>$</c>).</param>
    /// <param name="adminsGroup">The administrators group, granted full control.</param>
    /// <param name="shareName">The share whose ACL is set as well. Blank when there is no share.</param>
    /// <param name="branches">
    /// The <c>&lt;module&gt;, &lt;DIČ&gt;</c> branch groups; each gets a Modify grant on its
    /// own <c>OUTBOUND\&lt;module&gt;\&lt;DIČ&gt;</c> folder. When there are any, the ERP users
    /// group gets no Modify grant on <c>OUTBOUND</c> itself.
    /// </param>
    /// <param name="separator">The separator every path in the plan is built with.</param>
    public static IReadOnlyList<ErpAclStep> Create(string erpRoot, string erpUsersGroup,
        IReadOnlyList<string>? rpComputerAccounts = null, string adminsGroup = @"BUILTIN\Administrators",
        string shareName = "", IReadOnlyList<ErpAclBranchGroup>? branches = null, char separator = '\\')
    {
        // Both separators are trimmed from the root here, but Join trims only the chosen
        // separator. So "C:\ERP\" and "C:\ERP/" both give the same root, "C:\ERP".
        ArgumentException.ThrowIfNullOrWhiteSpace(erpRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(erpUsersGroup);
        var computerAccounts = rpComputerAccounts ?? Array.Empty<string>();
        var branchGroups = branches ?? (IReadOnlyList<ErpAclBranchGroup>)Array.Empty<ErpAclBranchGroup>();
        var root = erpRoot.TrimEnd('\\', '/');
        // Only the left part loses trailing separators, so Join("C:\ERP", "OUTBOUND") gives
        // "C:\ERP\OUTBOUND". The right part is used as given.
        string Join(string a, string b) => a.TrimEnd(separator) + separator + b;

        var outbound = Join(root, "OUTBOUND");
        var workFolder = Join(outbound, ".rp-work");
        var computerPrincipals = computerAccounts
            .Select(static a => a.Trim() + ":(OI)(CI)M")
            .ToList();
        // The leading "*" makes icacls read the entry as a SID rather than an account name.
        // (OI)(CI) makes a grant inherit to files and subfolders.
        List<string> principals =
        [
            "*S-1-5-18:(OI)(CI)F",
            adminsGroup + ":(OI)(CI)F",
            .. computerPrincipals,
        ];
        var steps = new List<ErpAclStep>();

        // Every folder is created before any icacls step touches it. The work folder comes last,
        // after OUTBOUND, which contains it.
        foreach (var folder in MasterFolders.Select(f => Join(root, f)).Append(workFolder))
            steps.Add(new ErpAclStep("mkdir", new[] { folder }));

        // Remove whatever an earlier install left before the explicit grants.
        steps.Add(new ErpAclStep("icacls", new[] { root, "/reset" }));

        // Break inheritance at the root and replace it with the explicit entries.
        steps.Add(new ErpAclStep("icacls", new[] { root, "/inheritance:r", "/grant:r" }
            .Concat(principals)
            .Append(erpUsersGroup + ":(OI)(CI)RX").ToList()));

        foreach (var folder in MasterFolders)
        {
            // With branch grants, the ERP users group gets no Modify on the whole OUTBOUND tree.
            if (folder != "OUTBOUND" || branchGroups.Count == 0)
                steps.Add(new ErpAclStep("icacls", new[] { Join(root, folder), "/grant", erpUsersGroup + ":(OI)(CI)M" }));
        }

        // Each branch folder is OUTBOUND\<module>\<DIČ>, for example
        // "C:\ERP\OUTBOUND\<module>\1234567890". The grant goes to that branch's own group.
        foreach (var branch in branchGroups)
        {
            var dic = Join(Join(outbound, branch.Module), branch.Dic);
            steps.Add(new ErpAclStep("icacls", new[] { dic, "/grant", branch.Group + ":(OI)(CI)M" }));
        }

        // The work folder: reset, then only the service principals.
        steps.Add(new ErpAclStep("icacls", new[] { workFolder, "/reset" }));
        // Unlike the root, this grant list never includes the ERP users group. With inheritance
        // removed, that group gets no access to .rp-work at all.
        steps.Add(new ErpAclStep("icacls", new[] { workFolder, "/inheritance:r", "/grant:r" }
            .Concat(principals).ToList()));

        // The share ACL, only where there is a share. NTFS still bounds the effective access.
        if (shareName.Length > 0)
        {
            // The ERP users group, the branch groups and the computer accounts each get one Change
            // grant. Distinct is ordinal, so names that differ only in case get separate grants.
            var shareUsers = new[] { erpUsersGroup }
                .Concat(branchGroups.Select(b => b.Group))
                .Concat(computerAccounts.Select(a => a.Trim()))
                .Distinct(StringComparer.Ordinal);
            foreach (var user in shareUsers)
                steps.Add(new ErpAclStep("Grant-SmbShareAccess",
                    new[] { "-Name", shareName, "-AccountName", user, "-AccessRight", "Change", "-Force" }));

            steps.Add(new ErpAclStep("Grant-SmbShareAccess",
                new[] { "-Name", shareName, "-AccountName", adminsGroup, "-AccessRight", "Full", "-Force" }));
            // Everyone is revoked only after the named grants and the Full grant for the
            // administrators group are in place.
            steps.Add(new ErpAclStep("Revoke-SmbShareAccess",
                new[] { "-Name", shareName, "-AccountName", "Everyone", "-Force" }));
        }

        return steps;
    }

    /// <summary>
    /// The master folders, in one order, shared by the plan and the read-back targets.
    /// </summary>
    public static IReadOnlyList<string> MasterFolders { get; } =
        ["OUTBOUND", "INBOUND", "SENT", "STATUS", "ACK", "ERROR"];

    /// <summary>
    /// Renders each step as one printed line, in the caller's order.
    /// </summary>
    public static IReadOnlyList<string> FormatLines(IReadOnlyList<ErpAclStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var lines = new List<string>();
        lines.AddRange(steps.Select(Format));
        return lines;
    }

    /// <summary>
    /// One step as a printed line; a <c>mkdir</c> step becomes a <c>New-Item</c> that
    /// only creates a missing folder.
    /// </summary>
    public static string Format(ErpAclStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        var arguments = step.Arguments.Select(Quote).ToList();
        // Only the first argument of a mkdir step is printed.
        return step.Kind == "mkdir"
            ? "New-Item -ItemType Directory -Force -Path " + arguments[0] + "   # only when missing"
            : step.Kind + " " + string.Join(' ', arguments);
    }

    /// <summary>
    /// Single-quotes an argument that is empty or holds a character the shell would
    /// interpret; embedded single quotes are doubled.
    /// </summary>
    public static string Quote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // An empty value becomes '' so it still counts as an argument. For example, O'Brien
        // becomes 'O''Brien', and any icacls grant such as X:(OI)(CI)M is quoted because of its
        // parentheses.
        return value.Length != 0 && !NeedsQuotes().IsMatch(value)
            ? value
            : "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Whitespace, quotes, parentheses, the backtick and the other listed characters carry meaning
    /// in PowerShell, where the printed lines are run.
    /// </summary>
    [GeneratedRegex(@"[\s'""()&;,$@{}|<>`#]", RegexOptions.CultureInvariant)]
    private static partial Regex NeedsQuotes();

    /// <summary>
    /// True when the root is empty, a bare drive, or equal to, inside, or containing one
    /// of the protected folders.
    /// </summary>
    public static bool IsProtectedRoot(string root, IEnumerable<string> protectedFolders)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(protectedFolders);
        var normalizedRoot = NormalizeForCompare(root);
        // "C:\", "\\?\C:\" and "C:/" all normalize to "C:" and count as a bare drive. A lone "\"
        // normalizes to "" and counts as empty.
        if (normalizedRoot.Length == 0 ||
            (normalizedRoot.Length == 2 && char.IsAsciiLetter(normalizedRoot[0]) && normalizedRoot[1] == ':'))
            return true;
        // Entries that normalize to empty are skipped. The compare appends a backslash, so
        // "C:\ERP2" is neither inside nor containing "C:\ERP".
        foreach (var folder in protectedFolders.Select(NormalizeForCompare).Where(f => f.Length > 0))
            if (string.Equals(normalizedRoot, folder, StringComparison.OrdinalIgnoreCase) ||
                normalizedRoot.StartsWith(folder + '\\', StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith(normalizedRoot + '\\', StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>Separator-normalized for the containment compare — <c>C:/ERP</c> and
    /// <c>C:\ERP</c> are one folder.</summary>
    private static string NormalizeForCompare(string path)
    {
        // Forward slashes are converted first, so "//?/C:/ERP" also loses its device prefix and
        // becomes "C:\ERP".
        var value = path.Replace('/', '\\');
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal) || value.StartsWith(@"\\.\", StringComparison.Ordinal))
            value = value[4..];
        return value.TrimEnd('\\');
    }

    /// <summary>Domain Users (RID 513) of any domain.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^S-1-5-21-[0-9]+-[0-9]+-[0-9]+-513\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex DomainUsers();

    /// <summary>
    /// The plan-mode output: a header, every step indented, and what -Apply does next.
    /// </summary>
    public static IReadOnlyList<string> PlanListing(IReadOnlyList<ErpAclStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var listing = new List<string> { "PLAN - nothing was changed. Review it, then run again with -Apply as an administrator:" };
        listing.AddRange(steps.Select(s => "  " + Format(s)));
        listing.Add("  # then -Apply reads every DACL back and fails (exit 4) on an ACE outside this plan");
        return listing;
    }

    /// <summary>The text to write, one line per entry, each ended with CRLF.</summary>
    public static string ToText(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var text = new StringBuilder();
        // Every line, including the last, ends with CRLF on any platform. No lines give an empty
        // string.
        foreach (var line in lines)
            text.Append(line).Append("\r\n");
        return text.ToString();
    }

    /// <summary>
    /// Whether the SID is a broad principal that must hold no write right: Everyone,
    /// Authenticated Users, Users, Interactive, Anonymous, or a domain's Domain Users.
    /// </summary>
    public static bool IsBroadWriteSid(string sid)
    {
        ArgumentNullException.ThrowIfNull(sid);
        return sid is "S-1-1-0" or "S-1-5-11" or "S-1-5-32-545" or "S-1-5-4" or "S-1-5-7"
            || DomainUsers().IsMatch(sid);
    }

    /// <summary>
    /// The DACLs the local folders must carry once the plan has been applied: the root,
    /// every master folder, and the work folder.
    /// </summary>
    public static IReadOnlyList<FolderAclTarget> LocalTargets(string erpRoot, string erpUsersSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(erpRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(erpUsersSid);
        // The root is trimmed the same way as in Create. The child paths, however, use the
        // platform separator through Path.Join, not a separator passed to Create.
        var root = erpRoot.TrimEnd('\\', '/');
        var service = new[] { Ace(SystemSid, FullControl), Ace(AdministratorsSid, FullControl) };

        var targets = new List<FolderAclTarget>
        {
            new(root, true, [..service, Ace(erpUsersSid, ReadAndExecute)]),
        };
        // Master folders are not protected. Only the Modify entry for the ERP users group must be
        // present, along with the broad-principal check.
        targets.AddRange(MasterFolders.Select(folder =>
            new FolderAclTarget(Path.Join(root, folder), false,
                [Ace(erpUsersSid, Modify)])));
        targets.Add(new FolderAclTarget(Path.Join(root, "OUTBOUND", ".rp-work"), true, service));
        return targets;
    }

    /// <summary>
    /// True when every planned ACE is present for the folder and for its children, a
    /// reset-and-protected folder carries no allow entry outside the plan, and no broad
    /// principal holds a write right.
    /// </summary>
    public static bool VerifyReadBack(FolderAclTarget target, IReadOnlyList<FolderAce> actual)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A missing DACL fails the read-back instead of throwing.
        if (actual is null)
            return false;

        foreach (var planned in target.Aces)
        {
            // Rights are ORed across all allow entries for the SID, separately for the folder and
            // for its children. A folder-only entry plus an inherit-only entry therefore satisfy
            // the check together. Extra rights pass: FullControl 0x001F01FF & Modify 0x001301BF =
            // 0x001301BF.
            uint ownerMask = 0, childMask = 0;
            foreach (var ace in actual.Where(a => a.Allow && a.AppliesToFolder &&
                                                  string.Equals(a.Sid, planned.Sid, StringComparison.Ordinal)))
                ownerMask |= ace.AccessMask;
            foreach (var ace in actual.Where(a => a.Allow && a.AppliesToChildren &&
                                                  string.Equals(a.Sid, planned.Sid, StringComparison.Ordinal)))
                childMask |= ace.AccessMask;
            if ((ownerMask & planned.AccessMask) != planned.AccessMask ||
                (childMask & planned.AccessMask) != planned.AccessMask)
                return false;
        }

        // Only allow entries are compared, by ordinal SID. Deny entries and the difference between
        // inherited and explicit entries are not examined.
        if (target.ResetAndProtect)
        {
            var allowed = target.Aces.Select(a => a.Sid).ToHashSet(StringComparer.Ordinal);
            if (actual.Any(a => a.Allow && !allowed.Contains(a.Sid)))
                return false;   // an entry outside the plan
        }

        // This check runs for every target, protected or not. A broad SID with ReadAndExecute
        // passes (0x001200A9 & 0x500D0156 = 0). With Modify it fails, since DELETE (0x00010000) is
        // in the mask.
        return !actual.Any(a => a.Allow && IsBroadWriteSid(a.Sid) && (a.AccessMask & WriteMask) != 0);
    }

    /// <summary>An allow ACE that applies to the folder and its children.</summary>
    internal static FolderAce Ace(string sid, uint mask) => new(sid, true, mask, true, true);
}
