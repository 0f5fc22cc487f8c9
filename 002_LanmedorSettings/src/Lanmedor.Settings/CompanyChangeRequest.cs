using Lanmedor.Contracts.Settings;

namespace Lanmedor.Settings;

/// <summary>
/// A per-company change for the "Add company" path: only the company, its routing, a possible new key.
/// </summary>
public sealed record CompanyChangeRequest(
    string CompanyId, long BaseVersion,
    CompanySettingsV1 Company, IReadOnlyList<RoutingRuleV1> Routing,
    IReadOnlyList<KeyChange> KeyChanges);
