using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// A document's year source
/// (shared delimited-file library): issueDate, or receptionDate as the explicit fallback;
/// never any other source (architecture.md).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<YearSource>))]
public enum YearSource
{
    /// <summary>
    /// IssueDate is member zero and the default; receptionDate serves only as the explicit
    /// fallback.
    /// </summary>
    [JsonStringEnumMemberName("issueDate")] IssueDate,
    [JsonStringEnumMemberName("receptionDate")] ReceptionDate,
}
