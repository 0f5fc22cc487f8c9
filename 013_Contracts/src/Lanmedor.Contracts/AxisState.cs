using System.Text.Json.Serialization;

namespace Lanmedor.Contracts;

/// <summary>
/// Per-axis status values (architecture.md, SS. State model), in declaration order. One status
/// event, one progression, independent axes. Unknown is rendered as a warning carrying
/// its raw value. This is the same vocabulary the <see cref="StatusKind"/>-discriminated
/// manifest status events speak; the service renders it per <see cref="StatusAxis"/>.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AxisState>))]
public enum AxisState
{
    /// <summary>
    /// The quoted strings are the wire values, not the member names. Members carry implicit numbers
    /// in declaration order, and the summary ties that order to the state model, so insert new
    /// values with care.
    /// </summary>
    [JsonStringEnumMemberName("ACCEPTED_BY_GORDULITCH")] AcceptedByGordulitch,
    [JsonStringEnumMemberName("RETRY_PENDING")] RetryPending,
    [JsonStringEnumMemberName("PERMANENT_ERROR")] PermanentError,
    [JsonStringEnumMemberName("REJECTED")] Rejected,
    /// <summary>
    /// UNKNOWN is a declared wire value. A string not listed here fails deserialization with a
    /// JsonException; it is not mapped to Unknown.
    /// </summary>
    [JsonStringEnumMemberName("UNKNOWN")] Unknown,
    [JsonStringEnumMemberName("DELIVERED_TO_C3")] DeliveredToC3,
    [JsonStringEnumMemberName("DELIVERY_ERROR")] DeliveryError,
    [JsonStringEnumMemberName("NOT_REQUIRED")] NotRequired,
    [JsonStringEnumMemberName("NOT_STARTED")] NotStarted,
    [JsonStringEnumMemberName("SENT")] Sent,
    [JsonStringEnumMemberName("CONFIRMED")] Confirmed,
    [JsonStringEnumMemberName("REJECTED_BY_FS")] RejectedByFs,
    [JsonStringEnumMemberName("NOT_FILED")] NotFiled,
    [JsonStringEnumMemberName("CORRECTION_REQUIRED")] CorrectionRequired,
    [JsonStringEnumMemberName("WITHDRAWN")] Withdrawn,
    [JsonStringEnumMemberName("SUPERSEDED")] Superseded,
    [JsonStringEnumMemberName("STORED_FOR_ERP")] StoredForErp,
    [JsonStringEnumMemberName("ACKNOWLEDGED_BY_ERP")] AcknowledgedByErp,
}
