using System.Data.Common;
using Microsoft.Data.Sqlite;
using Lanmedor.Core.Lanes;

namespace Lanmedor.Queue.Repositories;

/// <summary>
/// The durable half of the spec §8.4 lane breaker. <b>Every reason that parks a company lane is persisted,
/// exact key and exact opening instant included</b> — mode-mismatch pauses and operator pauses round-trip
/// exactly across restarts, not "re-derived from evidence": the only truth available at startup is what was
/// written down. A restart that forgot a pause, or that minted a fresh instant instead of restoring the recorded
/// one, would let an operator silently lift a cooling-off period no one chose to end. Exposed as static async
/// methods over a shared connection, matching the other queue repositories.
/// </summary>
public static class CompanyLaneStateRepository
{
    /// <summary>
    /// Every persisted pause for every known company, one state per company. A company with no rows has no
    /// entry.
    /// </summary>
    public static async Task<IReadOnlyList<CompanyLaneState>> LoadAllAsync(
        SqliteConnection reader, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        await using SqliteCommand command = reader.CreateCommand();
        // The ordering keeps a company's rows together and applies them in the string order of the
        // reason names. That order is not the enum-value order used on insert.
        command.CommandText = "SELECT company_id, reason, code, since_utc, route FROM company_lane_pause "
            + "ORDER BY company_id, reason;";
        await using SqliteDataReader result =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        // Ordinal keys make the result come out sorted by company id, whatever order the rows
        // arrive in.
        SortedDictionary<string, CompanyLaneState> states = new(StringComparer.Ordinal);
        while (await result.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string companyId = result.GetString(0);
            LanePause pause = new(
                Enum.Parse<PauseReason>(result.GetString(1)),
                result.GetString(2),
                SqlTime.Parse(result.GetString(3)))
            {
                // A NULL route reads back as null, which is the inverse of the DBNull written on
                // insert.
                Route = result.IsDBNull(4) ? null : result.GetString(4),
            };
            // The pauses stored for one company are applied to its own state, so the restored state carries
            // the persisted instants verbatim — never re-minted.
            CompanyLaneState current = states.GetValueOrDefault(companyId) ?? new CompanyLaneState(companyId);
            states[companyId] = WithPause(current, pause);
        }

        return states.Values.ToArray();
    }

    /// <summary>
    /// Replaces one company's durable pauses with <paramref name="state"/>'s current ones (delete-then-insert
    /// inside the caller's transaction). <b>Idempotent, including for the whole-state clear of a released
    /// operator pause on an otherwise-healthy company</b> — after this returns, exactly what
    /// <paramref name="state"/> holds is what is durable, no more.
    /// </summary>
    public static async Task UpsertAsync(RpQueueUnitOfWork unitOfWork, CompanyLaneState state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(state);

        // The delete and the inserts share the caller's transaction, so a failure leaves the
        // previous rows in place. A state with no pauses leaves only the delete, which clears the
        // company.
        await using (SqliteCommand delete = unitOfWork.Connection.CreateCommand())
        {
            delete.Transaction = unitOfWork.Transaction;
            delete.CommandText = "DELETE FROM company_lane_pause WHERE company_id = $companyId;";
            delete.Parameters.AddWithValue("$companyId", state.CompanyId);
            await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Inserting in enum-value order makes the writes the same on every run for the same state.
        foreach (LanePause pause in state.Pauses.Values.OrderBy(p => p.Reason))
        {
            await using SqliteCommand command = unitOfWork.Connection.CreateCommand();
            command.Transaction = unitOfWork.Transaction;
            command.CommandText = """
                INSERT INTO company_lane_pause (company_id, reason, code, since_utc, route)
                VALUES ($companyId, $reason, $code, $since, $route);
                """;
            command.Parameters.AddWithValue("$companyId", state.CompanyId);
            // Reasons are stored by enum name and read back through Enum.Parse, so renaming a
            // member leaves rows unreadable.
            command.Parameters.AddWithValue("$reason", pause.Reason.ToString());
            command.Parameters.AddWithValue("$code", pause.Code);
            command.Parameters.AddWithValue("$since", SqlTime.Format(pause.SinceUtc));
            command.Parameters.AddWithValue("$route", (object?)pause.Route ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Inverts one persisted pause onto a state through the pause's OWN mutating entry point.
    /// <b>An unrecognized reason is an integrity failure, not a default</b> — a row this build cannot classify
    /// must never silently become one pause kind.
    /// </summary>
    public static CompanyLaneState WithPause(CompanyLaneState state, LanePause pause)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(pause);

        // The mode-mismatch arm is rebuilt from its instant alone, because its stored code is not
        // passed to PauseForModeMismatch.
        return pause.Reason switch
        {
            PauseReason.Configuration =>
                state.PauseForConfiguration(pause.Code, pause.SinceUtc),
            PauseReason.IdentityBreaker =>
                state.TripBreaker(pause.Code, pause.SinceUtc),
            PauseReason.ModeMismatch =>
                state.PauseForModeMismatch(pause.SinceUtc),
            PauseReason.OutboundConfiguration or PauseReason.InboundConfiguration => state.RestoreLanePause(pause),
            _ => throw new InvalidDataException("A persisted lane pause carries an unknown reason."),
        };
    }
}
