using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// Fixed failure vocabularies for the status views (docs/lane-selfcheck.md). Pane 1: a failed
/// self-test of one worker, naming what failed and why. Pane 2: a tripped data-plane stage, from
/// the shared health libraries.
/// <c>RootUnreachable</c>, <c>RootNotWritable</c>, <c>AclInsufficient</c>, <c>FreeSpaceCritical</c>,
/// <c>ServerUnreachable</c>, <c>KeyInvalid</c> and <c>ClockSkew</c> are pane-1 values; the rest are pane 2's.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SelfCheckFailure>))]
public enum SelfCheckFailure
{
    /// <summary>
    /// The first six members and ClockSkew are pane-1 values. LaneUnavailable sits between them but
    /// belongs to pane 2, so the pane cannot be inferred from order.
    /// </summary>
    [JsonStringEnumMemberName("root_unreachable")] RootUnreachable,
    [JsonStringEnumMemberName("root_not_writable")] RootNotWritable,
    [JsonStringEnumMemberName("acl_insufficient")] AclInsufficient,
    [JsonStringEnumMemberName("free_space_critical")] FreeSpaceCritical,
    [JsonStringEnumMemberName("server_unreachable")] ServerUnreachable,
    [JsonStringEnumMemberName("key_invalid")] KeyInvalid,
    [JsonStringEnumMemberName("lane_unavailable")] LaneUnavailable,
    [JsonStringEnumMemberName("clock_skew")] ClockSkew,
    /// <summary>
    /// Every value from here on belongs to pane 2. A new pane-1 value also needs adding to the
    /// summary's list.
    /// </summary>
    [JsonStringEnumMemberName("reparse_point_refused")] ReparsePointRefused,
    [JsonStringEnumMemberName("root_owned_elsewhere")] RootOwnedElsewhere,
    [JsonStringEnumMemberName("root_mapped_drive")] RootMappedDrive,
}
