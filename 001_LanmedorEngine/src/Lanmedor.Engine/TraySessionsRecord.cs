using System.Text.Json;
using Lanmedor.Ipc;

namespace Lanmedor.Engine;

/// <summary>The tray-session record as it is kept on disk: the trays open before an install, and when they were recorded.</summary>
internal sealed record TraySessionsRecordV1
{
    public required DateTimeOffset RecordedAtUtc { get; init; }

    public required IReadOnlyList<TraySessionEntryV1> Sessions { get; init; }
}

/// <summary>
/// Writes and reads the tray-session record <see cref="UpdateTrayRelaunch"/> keeps across an install. A record older
/// than <see cref="MaxAge"/> belongs to an install that is long over and is not used.
/// </summary>
internal static class TraySessionsRecord
{
    /// <summary>How long a record stays usable after it was written.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(1);

    /// <summary>The record of <paramref name="trays"/>; null when no tray was open.</summary>
    public static byte[]? Serialize(IReadOnlyList<SubscribedTray> trays, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(trays);
        if (trays.Count == 0)
            return null;

        var record = new TraySessionsRecordV1
        {
            RecordedAtUtc = now,
            Sessions = [.. trays.Distinct().Select(t => new TraySessionEntryV1 { SessionId = t.SessionId, UserSid = t.UserSid })],
        };
        return JsonSerializer.SerializeToUtf8Bytes(record, TraySessionsJsonContext.Default.TraySessionsRecordV1);
    }

    /// <summary>The sessions a record names, when <paramref name="verdict"/> is <see cref="TrayRecordVerdict.Selected"/>; else none.</summary>
    public static IReadOnlyList<TraySessionEntryV1> Select(byte[] payload, DateTimeOffset now, out TrayRecordVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(payload);
        TraySessionsRecordV1? record;
        try
        {
            record = JsonSerializer.Deserialize(payload, TraySessionsJsonContext.Default.TraySessionsRecordV1);
        }
        catch (JsonException)
        {
            record = null;
        }

        if (record is null || record.Sessions.Any(s => s.SessionId < 0 || string.IsNullOrWhiteSpace(s.UserSid)))
        {
            verdict = TrayRecordVerdict.Invalid;
            return [];
        }

        verdict = now - record.RecordedAtUtc > MaxAge || record.RecordedAtUtc > now + MaxAge
            ? TrayRecordVerdict.Stale
            : TrayRecordVerdict.Selected;
        return verdict == TrayRecordVerdict.Selected ? record.Sessions : [];
    }
}
