using System;
using System.Text.Json.Serialization;

namespace Lanmedor.Contracts.Settings;

/// <summary>
/// One append-only OpLog entry for a settings change (spec §5.5).
/// </summary>
public sealed record ChangeLogEntryV1
{
    /// <summary>UTC zone, offset "+00:00".</summary>
    public required DateTimeOffset Utc { get; init; }

    /// <summary>
    /// The Windows account name of the user who made the change.
    /// Readers preserve unknown opaque string values.
    /// </summary>
    public required string WindowsUser { get; init; }

    /// <summary>Machine name as reported by Environment.MachineName.</summary>
    public required string Machine { get; init; }

    /// <summary>Identifier of the change.</summary>
    public required string ChangeId { get; init; }

    /// <summary>Settings category the changed field belongs to.</summary>
    public required string Category { get; init; }

    /// <summary>E.g. "Update.Enabled", "Result.HighConfidence.UseOmr".</summary>
    public required string Field { get; init; }

    /// <summary>Opaque previous value, invariant-culture stringified.</summary>
    public required string? Old { get; init; }

    /// <summary>Opaque new value.</summary>
    public required string? New { get; init; }

    /// <summary>
    /// Optional additive identity: the user's Windows SID. Omitted when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserSid { get; init; }

    /// <summary>
    /// Optional additive identity: the company identifier. Omitted when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompanyId { get; init; }
}
