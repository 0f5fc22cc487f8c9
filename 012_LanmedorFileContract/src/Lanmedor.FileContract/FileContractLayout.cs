using Lanmedor.Core.Domain;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>
/// Maps the <see cref="MasterFolder"/> facets of the file contract to disk, and the disk
/// back to a master. Given a root it derives every other folder instead of trusting the
/// config for each one, so the directories cannot drift apart.
/// </summary>
/// <remarks>
/// The master is named OUTBOUND, not BATCH, because Money S4 owns the word BATCH and names
/// folders BATCH<code>YYYY</code> (§2).
/// </remarks>
public sealed class FileContractLayout
{
    /// <summary>Reserved child directory for write temporaries and the working pair; never renamed (§2).</summary>
    public const string WorkFolderName = ".rp-work";

    /// <summary>Reserved child of <see cref="DataRoot"/> that holds quarantined files (§4.2).</summary>
    public const string QuarantineFolderName = "quarantine";

    /// <summary>Health file name, first-class, unnumbered, dot-free, transfer-private (§2).</summary>
    public const string HealthFileName = "health.json";

    // A straight map of module and DIČ to company. A branch two companies claim is a
    // configuration bug found at startup, not at a document.
    private readonly Dictionary<(ModuleId Module, string Dic), Company> _byBranch;

    /// <summary>Binds the layout to a validated option set and the Slovak zone the filing year is read in.</summary>
    public FileContractLayout(FileContractOptions options, TimeZoneInfo slovakZone)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(slovakZone);
        // Validation runs before any path is derived, so a bad option set throws here and no
        // layout exists for it.
        options.Validate();
        Options = options;
        Zone = slovakZone;
        // GetFullPath resolves a relative root against the current directory, and trimming the
        // trailing separator gives "C:\x\" and "C:\x" one spelling, which every derived path is
        // joined under.
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.Root));
        DataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.DataRoot));
        _byBranch = new Dictionary<(ModuleId, string), Company>();
        // Add, not the indexer: a (module, DIČ) pair listed twice throws ArgumentException here,
        // so construction fails instead of one company silently winning.
        foreach (var company in options.Companies)
            foreach (var branch in company.Branches)
                _byBranch.Add((branch.Module, branch.Dic), company);
    }

    /// <summary>The validated configuration the layout was built from.</summary>
    public FileContractOptions Options { get; }

    /// <summary>The zone the filing-year folder and an ack's date are read in.</summary>
    public TimeZoneInfo Zone { get; }

    /// <summary>The normalized contract root every master lives under.</summary>
    public string Root { get; }

    /// <summary>The normalized writer-private carrier (§2), separate from the transfer root.</summary>
    public string DataRoot { get; }

    /// <summary>The writer's own surface for the master's write temporaries.</summary>
    public string WorkDirectory =>
        FileNaming.JoinUnderRoot(Root, FolderName(MasterFolder.Outbound), WorkFolderName);

    /// <summary>The reserved quarantine directory under <see cref="DataRoot"/>.</summary>
    public string QuarantineDirectory => FileNaming.JoinUnderRoot(DataRoot, QuarantineFolderName);

    /// <summary>The daemon's health carrier, at <see cref="DataRoot"/>, never under the transfer root (§2).</summary>
    public string HealthFile => FileNaming.JoinUnderRoot(DataRoot, HealthFileName);

    /// <summary>The registry the layout is built from, in configuration order.</summary>
    public IReadOnlyList<Company> Companies => Options.Companies;

    /// <summary>The wire spelling of a master, which is also its folder name (§2).</summary>
    public static string FolderName(MasterFolder folder) => folder switch
    {
        MasterFolder.Outbound => "OUTBOUND",
        MasterFolder.Sent => "SENT",
        MasterFolder.Inbound => "INBOUND",
        MasterFolder.Status => "STATUS",
        MasterFolder.Ack => "ACK",
        MasterFolder.Error => "ERROR",
        _ => throw new ArgumentOutOfRangeException(nameof(folder), folder, null),
    };

    /// <summary>The master directory itself, with no branch split under it.</summary>
    public string MasterDirectory(MasterFolder folder) =>
        FileNaming.JoinUnderRoot(Root, FolderName(folder));

    /// <summary>
    /// The split subtree for a branch under a master that is divided per branch:
    /// <c>MASTER/YYYY/MODULE/DIC</c>, and under ACK and OUTBOUND <c>MASTER/MODULE/DIC</c> with no year (§2).
    /// </summary>
    public string BranchDirectory(MasterFolder folder, ErpBranch branch)
    {
        ArgumentNullException.ThrowIfNull(branch);
        // Both checks run for every master, including ACK and OUTBOUND where the year is not used,
        // so a bad branch is refused the same way everywhere.
        if (branch.Year is < 0 or > 9999 || !FileContractOptions.IsDic(branch.Dic))
            throw new ArgumentException("The branch year or DIČ is not a contract value.", nameof(branch));
        // ACK and OUTBOUND resolve to MASTER/MODULE/DIC; every other master inserts the year
        // folder before MODULE.
        return folder switch
        {
            MasterFolder.Ack or MasterFolder.Outbound =>
                FileNaming.JoinUnderRoot(Root, FolderName(folder), WireNames.ToWire(branch.Module), branch.Dic),
            _ => FileNaming.JoinUnderRoot(Root, FolderName(folder),
                branch.YearFolder, WireNames.ToWire(branch.Module), branch.Dic),
        };
    }

    /// <summary>
    /// The year-split OUTBOUND directory of a branch, resolved on its own so a transition can
    /// be detected against it.
    /// </summary>
    public string LegacyOutboundDirectory(ErpBranch branch)
    {
        ArgumentNullException.ThrowIfNull(branch);
        // Same refusal as BranchDirectory, so a legacy path is never built from a value the split
        // path would reject.
        if (branch.Year is < 0 or > 9999 || !FileContractOptions.IsDic(branch.Dic))
            throw new ArgumentException("The branch year or DIČ is not a contract value.", nameof(branch));
        return FileNaming.JoinUnderRoot(Root, FolderName(MasterFolder.Outbound),
            branch.YearFolder, WireNames.ToWire(branch.Module), branch.Dic);
    }

    /// <summary>The company that owns a branch, or <see langword="null"/> when none does.</summary>
    public Company? CompanyFor(ModuleId module, string dic) =>
        dic != null && _byBranch.TryGetValue((module, dic), out var company) ? company : null;

    /// <summary>The calendar year of an instant, in the Slovak zone the periods are reported in.</summary>
    public int YearOf(DateTimeOffset instant) =>
        TimeZoneInfo.ConvertTime(instant, Zone).Year;
}
