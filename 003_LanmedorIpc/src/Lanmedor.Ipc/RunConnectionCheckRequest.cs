/*
 * Declares two result enums whose JSON form is a lowercase string token rather than a number,
 * using System.Text.Json's generic string-enum converter with a JsonStringEnumMemberName on every
 * member.
 */
using System.Diagnostics.CodeAnalysis;
using Lanmedor.Core;

namespace Lanmedor.Ipc;

/// <summary>Diagnostics status token.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ConnectionCheckStatus>))]
public enum ConnectionCheckStatus
{
    [System.Text.Json.Serialization.JsonStringEnumMemberName("ok")]
    Ok,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("warning")]
    Warning,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("failed")]
    Failed,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("skipped")]
    Skipped,
}

/// <summary>Where a folder lives.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<FolderLocation>))]
public enum FolderLocation
{
    /// <summary>
    /// These members have no explicit values, so their numbers follow declaration order; the
    /// converter writes and reads the token instead.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("none")]
    None,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("local")]
    Local,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("remote")]
    Remote,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("mapped")]
    Mapped,
}
