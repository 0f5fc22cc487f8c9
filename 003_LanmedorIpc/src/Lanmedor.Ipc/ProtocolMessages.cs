/*
 * Immutable request and result records for a settings change: a proposal carries company settings,
 * routing rules and key changes for one company, is then confirmed or cancelled by change id, and
 * a key can be tested against an expected mode.
 */
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

public sealed record ProposeCompanyChangeRequest(string CompanyId, long SettingsVersion,
    CompanySettingsV1 Company, IReadOnlyList<RoutingRuleV1> Routing,
    IReadOnlyList<KeyChangeWire> KeyChanges);
public sealed record ConfirmChangeRequest(string ChangeId, string SummaryHash);
public sealed record ConfirmChangeResult(long? SettingsVersion, string? RefusalCode);
public sealed record CancelChangeRequest(string ChangeId);
public sealed record CancelChangeResult(bool Cancelled, string? RefusalCode);
public sealed record TestCompanyKeyRequest(string CompanyId, string Key, CompanyMode ExpectedMode);
