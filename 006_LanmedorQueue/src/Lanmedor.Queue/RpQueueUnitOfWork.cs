using Microsoft.Data.Sqlite;

namespace Lanmedor.Queue;

/// <summary>
/// One write transaction on <c>queue.db</c>. The repositories run their commands on
/// <see cref="Connection"/> inside <see cref="Transaction"/>; nothing is durable until
/// <see cref="CommitAsync"/>, and disposing an uncommitted unit of work rolls it back.
/// </summary>
public sealed class RpQueueUnitOfWork : IAsyncDisposable
{
    private readonly Action _release;
    private bool _disposed;

    internal RpQueueUnitOfWork(SqliteConnection connection, SqliteTransaction transaction, Action release)
    {
        Connection = connection;
        Transaction = transaction;
        _release = release;
    }

    /// <summary>The writer's open connection.</summary>
    public SqliteConnection Connection { get; }

    /// <summary>The immediate transaction every command of this unit of work joins.</summary>
    public SqliteTransaction Transaction { get; }

    /// <summary>Makes every write of this unit of work durable.</summary>
    public Task CommitAsync(CancellationToken cancellationToken) => Transaction.CommitAsync(cancellationToken);

    /// <summary>Rolls back what was not committed, closes the connection and frees the writer slot.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // A transaction that was neither committed nor rolled back is rolled back here.
            await Transaction.DisposeAsync().ConfigureAwait(false);
            await Connection.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _release();
        }
    }
}
