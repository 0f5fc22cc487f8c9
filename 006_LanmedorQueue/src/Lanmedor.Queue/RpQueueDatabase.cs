using Microsoft.Data.Sqlite;
using Lanmedor.Queue.Migrations;

namespace Lanmedor.Queue;

/// <summary>
/// The engine's <c>queue.db</c>: opened and migrated once at start, then shared by the outbound and
/// inbound engines and the monitors. Writers are serialised — one unit of work at a time, each in a
/// <c>BEGIN IMMEDIATE</c> transaction — while readers open their own connections beside them.
/// </summary>
public sealed class RpQueueDatabase
{
    private readonly string _connectionString;
    private readonly SemaphoreSlim _writer = new(1, 1);

    private RpQueueDatabase(string connectionString, QueueOpenOutcome outcome)
    {
        _connectionString = connectionString;
        Outcome = outcome;
    }

    /// <summary>How the file was found at open: ready, or restored from its pre-migration backup.</summary>
    public QueueOpenOutcome Outcome { get; }

    /// <summary>
    /// Opens <paramref name="databasePath"/> (creating it when absent) and brings its schema to the
    /// target version. A file newer than this binary with no backup to restore ends in
    /// <see cref="QueueSchemaNewerException"/>: the engine must not run on it.
    /// </summary>
    public static async Task<RpQueueDatabase> OpenAsync(string databasePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);

        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
        }.ToString();

        var outcome = await QueueMigrator.OpenAndMigrateAsync(databasePath, connectionString, cancellationToken)
            .ConfigureAwait(false);
        return new RpQueueDatabase(connectionString, outcome);
    }

    /// <summary>An open connection for reads, with no transaction; the caller disposes it.</summary>
    public async Task<SqliteConnection> OpenReaderAsync(CancellationToken cancellationToken) =>
        await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Waits for the single writer slot, then begins an immediate transaction. Disposing the unit of
    /// work without <see cref="RpQueueUnitOfWork.CommitAsync"/> rolls it back; either way the slot is freed.
    /// </summary>
    public async Task<RpQueueUnitOfWork> BeginAsync(CancellationToken cancellationToken)
    {
        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        SqliteConnection? connection = null;
        try
        {
            connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var transaction = connection.BeginTransaction(deferred: false);
            return new RpQueueUnitOfWork(connection, transaction, () => _writer.Release());
        }
        catch
        {
            if (connection is not null)
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }

            _writer.Release();
            throw;
        }
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await QueuePragmas.ApplyAsync(connection, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
