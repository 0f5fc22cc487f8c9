using System.Diagnostics.CodeAnalysis;
using Lanmedor.Core;

namespace Lanmedor.Ipc;

/// <summary>Read-only branch DIC selection preflight.</summary>
/// <param name="CandidatePaths">Exact lowercase branch ids to validate.</param>
public record DiscoverBranchesRequest(IReadOnlyList<string> CandidatePaths);

/// <summary>Validated branch paths for the popup selector.</summary>
/// <param name="Branches">Each accepted branch with its version.</param>
public record DiscoverBranchesResult(IReadOnlyList<BranchDicPackageInfo> Branches);

/// <summary>Exact existing branch selection candidate.</summary>
public sealed class BranchDicPackageInfo : UiPackageInfo
{
    /// <summary>Initializes a selection candidate.</summary>
    /// <param name="path">Exact branch id.</param>
    /// <param name="version">Release version.</param>
    [SetsRequiredMembers]
    public BranchDicPackageInfo(string path, string version) : base(path, version)
    {
    }
}

/// <summary>Stored-key preflight for one company.</summary>
/// <param name="CompanyId">Configured company identity.</param>
/// <param name="PriceType">Its exact sales price type.</param>
public record RunConnectionCheckRequest(string CompanyId, string PriceType);

/// <summary>Structured connection-check result.</summary>
/// <param name="Company">The requested company identity.</param>
/// <param name="Checks">The individual check items.</param>
public record RunConnectionCheckResult(string Company, IReadOnlyList<ConnectionCheckUiItem> Checks);

/// <summary>Diagnostics status token.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ConnectionCheckStatus>))]
public enum ConnectionCheckStatus
{
    [System.Text.Json.Serialization.JsonStringEnumMemberName("ok")]
    Ok,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("warning")]
    Warning,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("failed")]
    Failed,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("skipped")]
    Skipped,
}

/// <summary>Where a folder lives.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<FolderLocation>))]
public enum FolderLocation
{
    [System.Text.Json.Serialization.JsonStringEnumMemberName("none")]
    None,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("local")]
    Local,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("remote")]
    Remote,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("mapped")]
    Mapped,
}
