/*
 * Request and result records for branch discovery by Dic, optionally scoped to one company.
 */
using System.Text.Json.Serialization;
using Lanmedor.Contracts;

namespace Lanmedor.Ipc;

/// <summary>
/// When CompanyId is null, the serializer leaves it out of the JSON, so such requests carry only
/// Dic.
/// </summary>
public sealed record DiscoverBranchesRequest(string Dic, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CompanyId = null);

public sealed record DiscoveredBranch(ModuleId Module, int PendingOutboundCount, bool InboundCapable);

public sealed record DiscoverBranchesResult(bool RootConfigured, bool RootAccessible, IReadOnlyList<DiscoveredBranch> Branches);
