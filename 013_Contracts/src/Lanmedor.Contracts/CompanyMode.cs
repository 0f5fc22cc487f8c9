using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// Server mode (settings.json, company.mode). Runtime-switchable under the sentinel; a change is
/// one change-log entry. Not a wire value: the manifest wire fields are the mode-selected
/// DOC-NUMBER-G / DOC-NUMBER-T (architecture.md, SS. Field semantics).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CompanyMode>))]
public enum CompanyMode
{
    /// <summary>
    /// The wire strings are lowercase and are read from settings.json company.mode; the member
    /// names are never what gets stored.
    /// </summary>
    [JsonStringEnumMemberName("live")] Live,
    [JsonStringEnumMemberName("sandbox")] Sandbox,
}
