using System.Text.Json.Serialization;

namespace Lanmedor.Contracts.Settings;

/// <summary>
/// The outbound owner check, three-state: <see cref="Enforce"/> refuses foreign octets before
/// staging (rejected-result .meta), <see cref="Warn"/> records them and continues,
/// <see cref="Off"/> disables the check. Default: warn. Any change to the setting is one
/// change-log entry.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OutboundOwnerCheck>))]
public enum OutboundOwnerCheck
{
    /// <summary>The check is disabled.</summary>
    [JsonStringEnumMemberName("off")] Off,

    /// <summary>Default: foreign octets are recorded as owner findings and run.</summary>
    [JsonStringEnumMemberName("warn")] Warn,

    /// <summary>Foreign octets are refused before staging with a rejected-result .meta.</summary>
    [JsonStringEnumMemberName("enforce")] Enforce,
}
