using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// Document class: an identity component of the capability root (architecture.md, SS. Layout),
/// never a manifest field. The four component values are fixed; what an operator sees is
/// separate: a localized NAME (name catalogs), and what journal lists and billing statements
/// print from the company's own lineCode setting.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModuleId>))]
public enum ModuleId
{
    /// <summary>
    /// These codes are fixed identity components of the capability root. Changing one changes the
    /// root identity, not a label; operators see names from elsewhere.
    /// </summary>
    [JsonStringEnumMemberName("PU")] PU,
    [JsonStringEnumMemberName("JU")] JU,
    [JsonStringEnumMemberName("SKLD")] SKLD,
    [JsonStringEnumMemberName("SERV")] SERV,
}
