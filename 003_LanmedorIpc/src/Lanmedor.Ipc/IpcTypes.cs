using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lanmedor.Core.Disk;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

/// <summary>
/// Body for <c>get_state</c> — spec 5.145. Mirrors the SwiftUI state model contract.
/// </summary>
public sealed record GetStateResult(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<CompanyLaneSnapshot> Companies,
    DiskLevel DiskLevel,
    bool UpdatePending,
    string? DegradedReasonCode = null,
    IReadOnlyList<SettingsError>? DegradedDetails = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? QueueSize = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? OldestItemAgeSeconds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? DiskFreePercent = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? LastSuccessfulConnectionAtUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? LastSuccessfulTransferAtUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? UpdateTrustMissing = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? FailedSelfChecks = null)
{
    /// <summary>spec 5.145: app-owned canonical root owner (display only).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RootOwnerInfo? RootOwner { get; init; }
}

/// <summary>Body for <c>log_subscribe</c> — spec 5.133.</summary>
public sealed record SubscribeResult(bool Subscribed, int ReplayedCount);

/// <summary>Body for <c>settings_propose_change</c> — spec 5.142.</summary>
public sealed record ProposeChangeResult(
    ChangeProposal? Proposal,
    string? RefusalCode,
    IReadOnlyList<SettingsError>? Errors);
