using System.Text.Json.Serialization;

namespace Lanmedor.Contracts.Settings;

/// <summary>
/// How the root ACL writes access: on apply or at session start. The toggle, per root (settings
/// root.accessWrite). Administrator signs are always live; these modes address non-administrator sessions: on interactive servers, for deployment.
/// Any change to the setting is one change-log entry.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AccessWriteMode>))]
public enum AccessWriteMode
{
    /// <summary>On apply and session start: administrator signs only, on ready roots.</summary>
    [JsonStringEnumMemberName("admins")] Admins,

    /// <summary>Also at unattended session start; <see cref="Admins"/> when vouchIdentity is off.</summary>
    [JsonStringEnumMemberName("interactive")] Interactive,
}
