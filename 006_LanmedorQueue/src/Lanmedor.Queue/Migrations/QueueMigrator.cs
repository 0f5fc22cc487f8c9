using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Lanmedor.Queue.Migrations;

/// <summary>
/// The outcome of opening <c>queue.db</c>.
/// </summary>
public enum QueueOpenOutcome
{
    /// <summary>The database was at (or already migrated to) the target version.</summary>
    Ready,

    /// <summary>
    /// The file found at launch was newer than this binary; it has been replaced with the
    /// pre-migration backup and migrated forward again.
    /// </summary>
    RestoredFromBackup,
}

/// <summary>
/// Raised when <c>queue.db</c> is at a schema version newer than this binary and no
/// matching <c>queue.db.bak-v{N}</c> backup exists to restore — the platform must be
/// <c>BLOCKED</c>, not run on a stale schema.
/// </summary>
public sealed class QueueSchemaNewerException : Exception
{
    /// <summary>The reason code recorded for this terminal condition.</summary>
    public const string ReasonCode = "queue_schema_newer";

    /// <summary>Gets the schema version found in the database file.</summary>
    public int FoundVersion { get; }

    /// <summary>Gets the schema version this binary targets.</summary>
    public int TargetVersion { get; }

    /// <summary>
    /// Initialises a new instance of the <see cref="QueueSchemaNewerException"/> class.
    /// </summary>
    /// <param name="foundVersion">The schema version found in the database file.</param>
    /// <param name="targetVersion">The schema version this binary targets.</param>
    public QueueSchemaNewerException(int foundVersion, int targetVersion)
        : base($"queue.db is at schema version {foundVersion}, newer than this binary's {targetVersion}, and no 'queue.db.bak-v{targetVersion}' backup was found to restore.")
    {
        FoundVersion = foundVersion;
        TargetVersion = targetVersion;
    }
}

internal static class QueueMigrator
{
    /// <summary>
    /// Opens <paramref name="databasePath"/>, applies runtime pragmas, and brings the
    /// schema to <see cref="QueueSchema.TargetVersion"/> — or, when the file is newer than
    /// this binary, restores the pre-migration backup and migrates it forward instead.
    /// </summary>
    public static async Task<QueueOpenOutcome> OpenAndMigrateAsync(
        string databasePath,
        string connectionString,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await QueuePragmas.ApplyAsync(connection, cancellationToken).ConfigureAwait(false);

            var current = await ReadUserVersionAsync(connection, cancellationToken).ConfigureAwait(false);
            if (current == QueueSchema.TargetVersion)
            {
                return QueueOpenOutcome.Ready;
            }

            if (current > QueueSchema.TargetVersion)
            {
                return await RestoreFromBackupOrRefuseAsync(
                        connection, databasePath, connectionString, current, cancellationToken)
                    .ConfigureAwait(false);
            }

            await ApplyForwardStepsAsync(connection, databasePath, current, cancellationToken)
                .ConfigureAwait(false);
            return QueueOpenOutcome.Ready;
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    private static async Task<QueueOpenOutcome> RestoreFromBackupOrRefuseAsync(
        SqliteConnection connection,
        string databasePath,
        string connectionString,
        int foundVersion,
        CancellationToken cancellationToken)
    {
        var backupPath = BackupPath(databasePath, QueueSchema.TargetVersion);
        if (!File.Exists(backupPath))
        {
            throw new QueueSchemaNewerException(foundVersion, QueueSchema.TargetVersion);
        }

        SqliteConnection.ClearPool(connection);
        await connection.CloseAsync().ConfigureAwait(false);

        File.Copy(backupPath, databasePath, overwrite: true);
        File.Delete(databasePath + "-wal");
        File.Delete(databasePath + "-shm");

        var reopened = new SqliteConnection(connectionString);
        try
        {
            await reopened.OpenAsync(cancellationToken).ConfigureAwait(false);
            await QueuePragmas.ApplyAsync(reopened, cancellationToken).ConfigureAwait(false);

            var restored = await ReadUserVersionAsync(reopened, cancellationToken).ConfigureAwait(false);
            if (restored != QueueSchema.TargetVersion)
            {
                // The restored backup itself is not at the expected version: refuse rather
                // than run on a schema this binary does not understand.
                throw new QueueSchemaNewerException(restored, QueueSchema.TargetVersion);
            }

            return QueueOpenOutcome.RestoredFromBackup;
        }
        finally
        {
            await reopened.DisposeAsync();
        }
    }

    private static async Task ApplyForwardStepsAsync(
        SqliteConnection connection,
        string databasePath,
        int current,
        CancellationToken cancellationToken)
    {
        foreach (var (toVersion, sql) in QueueSchema.Steps)
        {
            if (toVersion <= current)
            {
                continue;
            }

            var fromVersion = toVersion - 1;
            var backup = BackupPath(databasePath, fromVersion);
            File.Delete(backup);

            await using (var vacuumCommand = connection.CreateCommand())
            {
                vacuumCommand.CommandText = "VACUUM INTO $backup;";
                vacuumCommand.Parameters.AddWithValue("$backup", backup);
                await vacuumCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            await using (var stepCommand = connection.CreateCommand())
            {
                stepCommand.Transaction = transaction;
                stepCommand.CommandText = sql;
                await stepCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var versionCommand = connection.CreateCommand())
            {
                versionCommand.Transaction = transaction;
                versionCommand.CommandText = FormattableString.Invariant(
                    $"PRAGMA user_version = {toVersion};");
                await versionCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    internal static string BackupPath(string databasePath, int version)
    {
        return FormattableString.Invariant($"{databasePath}.bak-v{version}");
    }

    private static async Task<int> ReadUserVersionAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
}
