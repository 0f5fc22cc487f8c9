using Microsoft.Data.Sqlite;

namespace Lanmedor.Queue.Repositories;

/// <summary>
/// Repository mapping <c>company_cursor</c> rows: the scan position of one company's feed lane
/// (for example <c>changes</c> or <c>notices</c>), so a restart resumes where the last accepted page ended.
/// </summary>
public static class CompanyCursorRepository
{
    /// <summary>The stored cursor of the lane, or <see langword="null"/> when the lane starts from the beginning.</summary>
    public static async Task<string?> GetAsync(
        SqliteConnection reader, string companyId, string lane, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);

        await using var command = reader.CreateCommand();
        command.CommandText = "SELECT cursor_value FROM company_cursor WHERE company_id = $companyId AND lane = $lane;";
        command.Parameters.AddWithValue("$companyId", companyId);
        command.Parameters.AddWithValue("$lane", lane);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value as string;
    }

    /// <summary>Stores the lane's cursor on the caller's transaction; <see langword="null"/> resets the lane.</summary>
    public static async Task SetAsync(
        RpQueueUnitOfWork unitOfWork, string companyId, string lane, string? cursor, DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentException.ThrowIfNullOrEmpty(lane);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            INSERT INTO company_cursor (company_id, lane, cursor_value, updated_at_utc)
            VALUES ($companyId, $lane, $cursor, $now)
            ON CONFLICT (company_id, lane) DO UPDATE SET
                cursor_value = excluded.cursor_value,
                updated_at_utc = excluded.updated_at_utc;
            """;
        command.Parameters.AddWithValue("$companyId", companyId);
        command.Parameters.AddWithValue("$lane", lane);
        command.Parameters.AddWithValue("$cursor", (object?)cursor ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
