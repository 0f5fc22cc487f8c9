using Microsoft.Data.Sqlite;
using Lanmedor.Core.Domain;
using Lanmedor.Queue.Model;

namespace Lanmedor.Queue.Repositories;

/// <summary>
/// Repository mapping <c>axis_state</c> rows: one per (outbound item, axis). Each change of an axis
/// takes the next sequence, which the status event id is built from.
/// </summary>
public static class AxisStateRepository
{
    /// <summary>The axis of one outbound item, or <see langword="null"/> when it has not moved yet.</summary>
    public static async Task<AxisStateRow?> GetAsync(
        SqliteConnection reader, long outboundItemId, Axis axis, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);

        await using var command = reader.CreateCommand();
        command.CommandText = """
            SELECT state, confirmed_by_recipient, sequence FROM axis_state WHERE outbound_item_id = $id AND axis = $axis;
            """;
        command.Parameters.AddWithValue("$id", outboundItemId);
        command.Parameters.AddWithValue("$axis", axis.ToString());
        await using var result = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        if (!await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        return new AxisStateRow(Enum.Parse<AxisState>(result.GetString(0)), result.GetInt32(1) != 0, result.GetInt32(2));
    }

    /// <summary>
    /// Records the axis's new state on the caller's transaction and returns its new sequence: 1 for the
    /// first change, then one more than the stored one.
    /// </summary>
    public static async Task<int> AdvanceAsync(
        RpQueueUnitOfWork unitOfWork, long outboundItemId, Axis axis, AxisState state, bool confirmedByRecipient,
        DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);

        await using var command = unitOfWork.Connection.CreateCommand();
        command.Transaction = unitOfWork.Transaction;
        command.CommandText = """
            INSERT INTO axis_state (outbound_item_id, axis, state, confirmed_by_recipient, sequence, updated_at_utc)
            VALUES ($id, $axis, $state, $confirmed, 1, $now)
            ON CONFLICT (outbound_item_id, axis) DO UPDATE SET
                state = excluded.state,
                confirmed_by_recipient = excluded.confirmed_by_recipient,
                sequence = axis_state.sequence + 1,
                updated_at_utc = excluded.updated_at_utc
            RETURNING sequence;
            """;
        command.Parameters.AddWithValue("$id", outboundItemId);
        command.Parameters.AddWithValue("$axis", axis.ToString());
        command.Parameters.AddWithValue("$state", state.ToString());
        command.Parameters.AddWithValue("$confirmed", confirmedByRecipient ? 1 : 0);
        command.Parameters.AddWithValue("$now", SqlTime.Format(nowUtc));

        var sequence = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return sequence is long value ? checked((int)value) : throw new InvalidOperationException("queue_upsert_returned_no_sequence");
    }
}
