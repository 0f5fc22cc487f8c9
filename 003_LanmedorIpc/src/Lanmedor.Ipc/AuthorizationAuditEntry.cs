/*
 * Defines the record AuthorizationAudit writes as one JSON line per entry and reads back when
 * paging; lines that fail to parse are skipped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanmedor.Core;
using Lanmedor.Settings;

namespace Lanmedor.Ipc;

public sealed record AuthorizationAuditEntry
{
    public required DateTimeOffset Utc { get; init; }

    /// <summary>The claimed caller SID, or <see cref="PerCallerRateLimiter.AnonymousKey"/>.</summary>
    public required string UserSid { get; init; }

    public string? Account { get; init; }
    public int? SessionId { get; init; }
    public required string Message { get; init; }
    public string? CompanyId { get; init; }
    public required string Outcome { get; init; }
    public required string Rule { get; init; }
    public string? Code { get; init; }
    /// <summary>
    /// 1 for an allow; for a refusal, that call plus its window's suppressed ones; for a flushed
    /// summary, the suppressed count alone.
    /// </summary>
    public required int Count { get; init; }
}
