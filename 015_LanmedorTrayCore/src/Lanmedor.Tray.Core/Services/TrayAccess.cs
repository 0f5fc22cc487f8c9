using Lanmedor.Ipc;

namespace Lanmedor.Tray.Core.Services;

/// <summary>
/// Where a <see cref="TrayAccess"/> value came from. The legacy pipe answers unauthenticated and
/// without policy, so the two sources can never be mistaken for each other.
/// </summary>
public enum TrayAccessSource
{
    /// <summary>Not bound to the service yet.</summary>
    Unknown,

    /// <summary>The fixed-name pipe of an old 0.3 service. Its answer is never a capability claim.</summary>
    LegacyService,

    /// <summary>The authenticated control channel answered with a capability.</summary>
    Service,
}

/// <summary>
/// What the connected caller may manage, as the <b>service</b> decided it.
///
/// <para>
/// The tray never decides write permission from its own name: it sent no installation or company
/// and proved no identity. This record is the bounded answer for the one caller, and the tray
/// renders from it. Construct the other two shapes with <see cref="Unknown"/> and
/// <see cref="LegacyService"/>.
/// </para>
/// </summary>
public sealed record TrayAccess(
    TrayAccessSource Source,
    bool ManageInstallation,
    bool IsAdmin,
    bool MultiSessionHost,
    string? PolicyWarningCode)
{
    /// <summary>
    /// Nothing known yet. Outside the authenticated channel the permission checks keep their
    /// machine-local defaults; <see cref="Source"/> keeps this shape apart from either real
    /// caller shape.
    /// </summary>
    public static readonly TrayAccess Unknown = new(TrayAccessSource.Unknown, true, false, false, null);

    /// <summary>
    /// An old 0.3 service. UI access stays machine-local: installation management plus the legacy
    /// state shape. There it owns every company, so company management appears as one installation
    /// lane. The source marker keeps compatibility from becoming a capability claim.
    /// </summary>
    public static readonly TrayAccess LegacyService = new(TrayAccessSource.LegacyService, true, false, false, null);

    /// <summary>The companies the service granted this caller, if it named any.</summary>
    public IReadOnlyList<CompanyCapability>? Companies { get; init; }

    /// <summary>Whether running elevated would widen what the caller may do.</summary>
    public bool ElevationWouldHelp { get; init; }

    /// <summary>Whether an administrator group is configured on the service.</summary>
    public bool AdminGroupConfigured { get; init; }

    /// <summary>Whether the service's policy could be used; true unless the service says otherwise.</summary>
    public bool PolicyUsable { get; init; } = true;

    /// <summary>The service answers the handshake with exactly one of these.</summary>
    public static TrayAccess From(GetCallerCapabilitiesResult result)
    {
        // A null result throws rather than becoming Unknown, whose Source is not Service and would
        // keep the machine-local grants.
        ArgumentNullException.ThrowIfNull(result);
        // Only this factory sets Source to Service, the one source where CanManage, CanAdminister
        // and UsesCompanyScope read the flags instead of the machine-local defaults. PolicyUsable
        // is copied explicitly, so the service's false replaces the init default of true.
        // Companies may be null: CanManageCompany then rests on CanManage alone, and
        // ManagesSomeCompany is false. Company ids compare ordinally, so an id differing only in
        // case grants nothing.
        return new TrayAccess(
            TrayAccessSource.Service,
            result.ManageInstallation,
            result.IsAdmin,
            result.MultiSessionHost,
            result.PolicyWarningCode)
        {
            Companies = result.Companies,
            ElevationWouldHelp = result.ElevationWouldHelp,
            AdminGroupConfigured = result.AdminGroupConfigured,
            PolicyUsable = result.PolicyUsable,
        };
    }

    /// <summary>
    /// May the caller manage the installation? Only an authenticated service answer can narrow
    /// this; every other source keeps the machine-local behaviour.
    /// </summary>
    public bool CanManage =>
        Source != TrayAccessSource.Service || ManageInstallation;

    /// <summary>May the caller read suspends, enrollment, test mode and settings? True outside the authenticated channel.</summary>
    public bool CanAdminister =>
        Source != TrayAccessSource.Service || IsAdmin;

    /// <summary>
    /// Whether this caller may manage <paramref name="companyId"/>. The installation grant covers
    /// every company; otherwise only a company its own token proves and
    /// <see cref="CompanyCapability.Manage"/> counts.
    /// </summary>
    public bool CanManageCompany(string? companyId) =>
        CanManage || (Companies is { } list
            && list.Any(c => c.Manage && string.Equals(c.CompanyId, companyId, StringComparison.Ordinal)));

    /// <summary>Whether this caller manages at least one company on its own (its N column).</summary>
    public bool ManagesSomeCompany =>
        Companies is { } list && list.Any(c => c.Manage);

    /// <summary>
    /// A 0.3 service still answers bare queries with the whole-installation story; the tray must
    /// show it as that service's single installation lane, not impose company management on it.
    /// </summary>
    public bool UsesCompanyScope =>
        Source == TrayAccessSource.Service && !ManageInstallation;
}
