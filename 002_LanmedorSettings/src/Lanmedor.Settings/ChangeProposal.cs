namespace Lanmedor.Settings;

/// <summary>A prepared change awaiting explicit confirmation. Bound to an exact canonical result by hash.</summary>
public sealed record ChangeProposal(
    string ChangeId, IReadOnlyList<SummaryLine> Summary, string SummaryHash, DateTimeOffset ExpiresAtUtc);
