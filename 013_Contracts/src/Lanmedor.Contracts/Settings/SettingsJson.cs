using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Lanmedor.Contracts.Settings;

/// <summary>
/// Serialization helpers for the Settings schema. Both callers, the Service and Settings.exe,
/// use these to write and read settings.json, settings.json.bak and the change-log: callers
/// never instantiate a JsonSerializerOptions for the Settings schema themselves.
/// </summary>
public static class SettingsJson
{
    /// <summary>
    /// Serializes <paramref name="value"/> to settings.json, using the contract's stable formatting
    /// rules (docs/architecture.md, SS. Stable formatting rules).
    /// </summary>
    public static byte[] Serialize(RpSettingsV1 value)
    {
        // Null is rejected here; otherwise the context would write the literal null, which
        // Deserialize refuses on read.
        ArgumentNullException.ThrowIfNull(value);
        // Formatting comes from SettingsJsonContext's options, so the Service and Settings.exe
        // write identical bytes for equal values.
        return JsonSerializer.SerializeToUtf8Bytes(value, SettingsJsonContext.Default.RpSettingsV1);
    }

    /// <summary>
    /// Deserializes a settings.json byte sequence to a <see cref="RpSettingsV1"/>.
    /// </summary>
    public static RpSettingsV1 Deserialize(ReadOnlySpan<byte> utf8Json)
        => JsonSerializer.Deserialize(utf8Json, SettingsJsonContext.Default.RpSettingsV1)
           ?? throw new JsonException("settings.json holds null.");

    /// <summary>
    /// Serializes <paramref name="value"/> to a change-log line: the same stable formatting, with a
    /// trailing line feed (newline-delimited JSON, one entry per line).
    /// </summary>
    public static byte[] SerializeLine(ChangeLogEntryV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Change-log entries use their own context, separate from the settings one.
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, ChangeLogJsonContext.Default.ChangeLogEntryV1);
        // This adds one byte for the line feed; a 40-byte payload becomes a 41-byte line whose
        // last byte is 0x0A.
        var line = new byte[payload.Length + 1];
        payload.CopyTo(line, 0);
        line[^1] = (byte)'\n';
        return line;
    }

    /// <summary>
    /// Deserializes one change-log line (without its trailing line feed) to a <see cref="ChangeLogEntryV1"/>.
    /// </summary>
    public static ChangeLogEntryV1 DeserializeLine(ReadOnlySpan<byte> utf8Json)
        => JsonSerializer.Deserialize(utf8Json, ChangeLogJsonContext.Default.ChangeLogEntryV1)
           ?? throw new JsonException("A change-log line holds null.");
}
