namespace Lanmedor.Ipc;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// The reply to <see cref="IpcMethodCatalogue.GetCallerCapabilities"/> (NFR-328-6 / ASR-13): the
/// caller's effective permissions and the broker's multi-session discriminator, so each client
/// shows the right menu and picks the right bounce.
///
/// Deliberately NOT <c>TrayMode</c>: that enum is not the discriminator — the multi-session service
/// binary is renamed <c>CyviRioServ.exe</c> and never passes <c>--tray</c>, so it runs
/// <c>TrayMode.Standalone</c> while physically being the service (ADR 0010 ledger). Every client bit
/// that reasons by binary identity cries wolf the instant the topology is deployed, so those bits
/// live on the binary name (<c>PersistenceHostIdentity.InstalledServiceExeName</c>) and
/// <c>MultiSessionHost</c> here answers the adjacent topology question.
///
/// Bounce direction follows the server's TRUTH (<see cref="MultiSessionHost"/>), never the wording of
/// the notice the caller offered (ADR 0010 §5): a client that poorly describes its own condition
/// still reconnects to the correct broker.
/// </summary>
public sealed record GetCallerCapabilitiesResult(
    bool ViewInstallation,
    bool ManageInstallation,
    bool IsAdmin,
    bool MultiSessionHost,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PolicyWarningCode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<CompanyCapability>? Companies = null)
{
    /// <summary>
    /// Whether elevating could actually help: false for a Standard user off the administrator group
    /// (a UAC prompt is futile), true for a UAC-filtered administrator and for an elevated principal
    /// (the "is this an RP administrator" answer before a manage has been attempted).
    ///
    /// Additive wire change — absent on older writers (default false) and omitted when false, so no
    /// peer trips on it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ElevationWouldHelp { get; init; }

    /// <summary>
    /// Whether the elevated-admin group <c>RP_ADMIN_SID</c> is configured on the running broker
    /// (Lanmedor.Settings#98): the capability the installer's admin affordance reads. False on an old
    /// broker, which is exactly the unconfigured state — an absent member may only read as such,
    /// never as a grant (ADR 0010 §3). Elevating cannot help while this is false (the elevated
    /// identity lands on a dead pipe), whatever <see cref="ElevationWouldHelp"/> says.
    ///
    /// ON THE BUILT BINARY (Lanmedor.Settings#319): <see cref="PolicyUnusable"/> makes a declared
    /// <c>RP_ADMIN_SID</c> that does not resolve an unknown, not a "not configured" — so a dead policy
    /// no longer presents as "no admins here; nobody is an admin here".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdminGroupConfigured { get; init; }

    /// <summary>
    /// Whether the broker reports its declared admin policy as dead (a declared <c>RP_ADMIN_SID</c>
    /// that does not resolve). Additive wire change: absent on an older writer (default false) and
    /// omitted when false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PolicyUnusable { get; init; }

    /// <summary>
    /// The contract-level reading of <see cref="PolicyUnusable"/>: a broker that omits the member (an
    /// older one) is usable — absence means "no dead policy reported", never a presumed refusal
    /// (ADR 0010 §3, absent-means-unknown, never grant or refusal).
    /// </summary>
    [JsonIgnore]
    public bool PolicyUsable => !PolicyUnusable;
}
