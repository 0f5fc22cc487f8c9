using Microsoft.Data.Sqlite;

namespace Lanmedor.Queue;

/// <summary>
/// The per-connection settings of <c>queue.db</c>, applied to every connection it opens. The store keeps
/// SQLite's rollback journal (design D14); writers wait for readers through the busy timeout.
/// </summary>
internal static class QueuePragmas
{
    public static async Task ApplyAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await using var command = connection.CreateCommand();
        // foreign_keys: purging an outbound item cascades to its axis_state rows.
        command.CommandText = """
            PRAGMA foreign_keys = ON;
            PRAGMA synchronous = FULL;
            PRAGMA busy_timeout = 30000;
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
