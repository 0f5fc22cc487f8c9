namespace Lanmedor.Api;

/// <summary>The structured error body fields the library acts on.</summary>
public sealed record ApiErrorDetail(
    string? Code,
    string? ExistingDocumentId,
    DateTimeOffset? ResubmitNotBefore,
    string? Ceiling,
    string? Feature);
