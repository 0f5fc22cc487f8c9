using Lanmedor.Core.Domain;

namespace Lanmedor.FileContract;

/// <summary>
/// Startup options for the ERP folder contract: the ERP root, the RP data root, the
/// timings, and the configured companies. <see cref="Validate"/> refuses an invalid
/// configuration.
/// </summary>
public sealed class FileContractOptions
{
    /// <summary>The upper bound for <see cref="ScanInterval"/>.</summary>
    public static readonly TimeSpan MaxScanInterval = TimeSpan.FromSeconds(30);

    public required string Root { get; init; }
    public required string DataRoot { get; init; }
    /// <summary>
    /// The default equals the upper bound, 30 seconds, which Validate accepts.
    /// </summary>
    public TimeSpan ScanInterval { get; init; } = MaxScanInterval;
    public TimeSpan GracePeriod { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan StabilityWindow { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The companies and their branches. A company id has 1–64 characters, is configured
    /// once, and each <c>&lt;module&gt;\&lt;DIČ&gt;</c> branch belongs to one company only.
    /// </summary>
    public required IReadOnlyList<Company> Companies { get; init; }

    public void Validate()
    {
        // Drive-relative ("C:ERP") and rooted-only ("\ERP") paths are rejected here.
        if (string.IsNullOrWhiteSpace(Root) || !Path.IsPathFullyQualified(Root))
            throw new InvalidOperationException("The ERP root must be a fully qualified path.");
        if (string.IsNullOrWhiteSpace(DataRoot) || !Path.IsPathFullyQualified(DataRoot))
            throw new InvalidOperationException("The RP data root must be a fully qualified path.");

        // Both paths end in a separator, so "C:\ERP" does not appear to contain "C:\ERP2". Equal
        // roots still match and are refused.
        var erp = WithSeparator(Root);
        var data = WithSeparator(DataRoot);
        if (erp.StartsWith(data, StringComparison.OrdinalIgnoreCase) ||
            data.StartsWith(erp, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The RP data root and the ERP root must not contain each other (contract §2).");
        // Zero, negative values and anything over 30 seconds are rejected. Exactly 30 seconds
        // passes.
        if (ScanInterval <= TimeSpan.Zero || ScanInterval > MaxScanInterval)
            throw new InvalidOperationException(
                "The scan interval must be greater than zero and at most 30 seconds.");
        if (GracePeriod <= TimeSpan.Zero)
            throw new InvalidOperationException("The grace period must be greater than zero.");
        if (StabilityWindow <= TimeSpan.Zero)
            throw new InvalidOperationException("The stability window must be greater than zero.");

        // The property is required but can still be set to null, so it is checked here.
        ArgumentNullException.ThrowIfNull(Companies);
        // One <module>\<DIČ> branch may belong to one company only.
        var branches = new HashSet<(ModuleId, string)>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var company in Companies)
        {
            // Length is counted in UTF-16 characters. Ids are compared ordinally, so "A" and "a"
            // are two distinct companies.
            if (string.IsNullOrEmpty(company.CompanyId) || company.CompanyId.Length > 64)
                throw new InvalidOperationException("A company id must have 1–64 characters.");
            if (!ids.Add(company.CompanyId))
                throw new InvalidOperationException("A company id is configured twice.");
            foreach (var branch in company.Branches)
            {
                if (!IsDic(branch.Dic))
                    throw new InvalidOperationException("A branch DIČ must be exactly 10 digits.");
                // The key is module plus DIČ. The same DIČ may appear under different modules, but
                // a repeated branch throws even within one company.
                if (!branches.Add((branch.Module, branch.Dic)))
                    throw new InvalidOperationException(
                        "A <module>\\<DIČ> branch is mapped to more than one company.");
            }
        }
    }

    /// <summary>A DIČ is exactly ten ASCII digits.</summary>
    internal static bool IsDic(string? dic) =>
        dic is not null && dic.Length == 10 && !dic.AsSpan().ContainsAnyExceptInRange('0', '9');

    private static string WithSeparator(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Trailing dots and spaces of a component are dropped before comparing,
        // as Win32 path normalization does.
        var parts = full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Index 0, the drive or root part, is left as is. "C:\ERP. \" compares as "C:\ERP\".
        for (var i = 1; i < parts.Length; ++i)
            parts[i] = parts[i].TrimEnd('.', ' ');
        var normalized = string.Join(Path.DirectorySeparatorChar, parts);
        // A root such as "C:\" keeps its separator after trimming, so no second separator is
        // added.
        return Path.EndsInDirectorySeparator(normalized) ? normalized : normalized + Path.DirectorySeparatorChar;
    }
}
