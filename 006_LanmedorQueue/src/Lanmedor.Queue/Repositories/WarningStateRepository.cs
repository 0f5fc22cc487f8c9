using Microsoft.Data.Sqlite;
using Lanmedor.Queue.Model;

namespace Lanmedor.Queue.Repositories;

/// <summary>
/// Repository mapping <c>warning_state</c> rows: one per (company, reason code). Each observation bumps the
/// reason's sequence in place; the last-warned instant moves only when a warning was actually given.
/// </summary>
public static class WarningStateRepository
{
    /// <summary>The state of one reason of one company, or <see langword="null"/> when never observed.</summary>
    public static async Task<WarningStateRow?> GetAsync(
        SqliteConnection reader, string companyId, string reasonCode, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);

        await using var command = reader.CreateCommand();
        command.CommandText = """
            SELECT company_id, reason_code, sequence, last_observed_at_utc, last_warned_at_utc
            FROM warning_state WHERE company_id = $companyId AND reason_code = $reasonCode;
            """;
        command.Parameters.AddWithValue("$companyId", companyId);
        command.Parameters.AddWithValue("$reasonCode", reasonCode);
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        if (!await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        return new WarningStateRow(
            result.GetString(0),
            result.GetString(1),
            result.GetInt32(2),
            result.IsDBNull(3) ? null : SqlTime.Parse(result.GetString(3)),
            result.IsDBNull(4) ? null : SqlTime.Parse(result.GetString(4)));
    }

    /// <summary>
    /// Records an observation of the reason on the caller's transaction and returns the reason's new
    /// sequence. A <see langword="null"/> <paramref name="warnedAtUtc"/> keeps the last warning instant.
    /// </summary>
    public static async Task<int> RecordAsync(
        RpQueueUnitOfWork unitOfWork, string companyId, string reasonCode, DateTimeOffset observedAtUtc,
        DateTimeOffset? warnedAtUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentException.ThrowIfNullOrEmpty(reasonCode);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            INSERT INTO warning_state (company_id, reason_code, sequence, last_observed_at_utc, last_warned_at_utc)
            VALUES ($companyId, $reasonCode, 1, $observed, $warned)
            ON CONFLICT (company_id, reason_code) DO UPDATE SET
                sequence = warning_state.sequence + 1,
                last_observed_at_utc = excluded.last_observed_at_utc,
                last_warned_at_utc = COALESCE(excluded.last_warned_at_utc, warning_state.last_warned_at_utc)
            RETURNING sequence;
            """;
        command.Parameters.AddWithValue("$companyId", companyId);
        command.Parameters.AddWithValue("$reasonCode", reasonCode);
        command.Parameters.AddWithValue("$observed", SqlTime.Format(observedAtUtc));
        command.Parameters.AddWithValue("$warned", warnedAtUtc is { } warned ? SqlTime.Format(warned) : (object)DBNull.Value);

        var sequence = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return sequence is long value ? checked((int)value) : throw new InvalidOperationException("queue_upsert_returned_no_sequence");
    }
}
