using System.Collections.Frozen;
using System.Runtime.Versioning;

namespace Lanmedor.Ipc;

/// <summary>
/// A read-only capability scope over companies: <c>null</c>
/// (<see cref="CallerCapabilities.Companies"/>) means every company, an empty set means none.
/// </summary>
/// <param name="Viewed">Company ids the caller views.</param>
/// <param name="Managed">Company ids the caller edits — a subset of <paramref name="Viewed"/>.</param>
[SupportedOSPlatform("windows")]
public sealed record CompanyAccessScope(IReadOnlySet<string> Viewed, IReadOnlySet<string> Managed)
{
    /// <summary>The empty scope.</summary>
    public static CompanyAccessScope None { get; } =
        new(FrozenSet<string>.Empty, FrozenSet<string>.Empty);
}

/// <summary>
/// The caller-capability envelope delivered before the service reads request bytes and governing
/// the rest of the connection. An admin sees every company; a non-admin whose group
/// membership grants nothing sees an empty scope, never an authorization error.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record CallerCapabilities
{
    public CallerCapabilities(bool ViewInstallation, bool ManageInstallation, bool IsAdmin,
        bool MultiSessionHost, string? PolicyWarningCode)
    {
        this.ViewInstallation = ViewInstallation;
        this.ManageInstallation = ManageInstallation;
        this.IsAdmin = IsAdmin;
        this.MultiSessionHost = MultiSessionHost;
        this.PolicyWarningCode = PolicyWarningCode;
    }

    public void Deconstruct(out bool ViewInstallation, out bool ManageInstallation, out bool IsAdmin,
        out bool MultiSessionHost, out string? PolicyWarningCode)
    {
        ViewInstallation = this.ViewInstallation;
        ManageInstallation = this.ManageInstallation;
        IsAdmin = this.IsAdmin;
        MultiSessionHost = this.MultiSessionHost;
        PolicyWarningCode = this.PolicyWarningCode;
    }

    /// <summary>The caller may view the installation.</summary>
    public bool ViewInstallation { get; init; }

    /// <summary>The caller may manage the installation.</summary>
    public bool ManageInstallation { get; init; }

    /// <summary>The caller evaluates as an RP admin — implies unrestricted company scope.</summary>
    public bool IsAdmin { get; init; }

    /// <summary>Write availability is forced to managers-only on the multi-session host.</summary>
    public bool MultiSessionHost { get; init; }

    /// <summary>A stable neutral code when the policy is missing, invalid, or server-forced.</summary>
    public string? PolicyWarningCode { get; init; }

    /// <summary>
    /// The caller's company scope. <c>null</c> means every company (installation scope or an RP
    /// admin); an empty scope means no company.
    /// </summary>
    public CompanyAccessScope? Companies { get; init; }

    /// <summary>
    /// An RP admin group is configured (the policy carries one; otherwise Built-in Administrators
    /// is the effective group).
    /// </summary>
    public bool AdminGroupConfigured { get; init; }

    /// <summary>
    /// The persisted access policy is usable for authorization decisions (false when it is
    /// invalid).
    /// </summary>
    public bool PolicyUsable { get; init; } = true;

    /// <summary>Whether the caller may see every company (installation scope / RP admin).</summary>
    public bool SeesAllCompanies => Companies is null;

    /// <summary>Whether the caller administers any company.</summary>
    public bool ManagesAnything => ManageInstallation || Companies is { Managed.Count: > 0 };

    /// <summary>
    /// Read-renderability: the installation capabilities follow their flags, a company
    /// capability is granted only for a company in the caller's scope (or by the installation
    /// flag when the caller sees every company).
    /// </summary>
    public bool Grants(RpCapability capability, string? companyId) => capability switch
    {
        RpCapability.ViewInstallation => ViewInstallation,
        RpCapability.ManageInstallation => ManageInstallation,
        RpCapability.ViewCompany => Companies is { } scope
            ? companyId is not null && scope.Viewed.Contains(companyId)
            : ViewInstallation,
        RpCapability.ManageCompany => Companies is { } scope
            ? companyId is not null && scope.Managed.Contains(companyId)
            : ManageInstallation,
        _ => false,
    };

    /// <summary>
    /// Per-session fan-out filter: a notification naming a company is delivered only where that
    /// company is visible; installation-wide notifications require view installation.
    /// </summary>
    public bool SeesNotification(string? companyId) =>
        companyId is null ? ViewInstallation : Grants(RpCapability.ViewCompany, companyId);
}
