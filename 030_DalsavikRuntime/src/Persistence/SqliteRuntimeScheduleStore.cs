/*
 * Persists workflow schedules in a SQLite table, one row per workflow id. Each public method opens
 * its own connection, runs one statement and disposes it, so no connection or transaction is
 * shared between calls. Dates are written as round-trip "O" text and parsed back with
 * RoundtripKind. Enums are stored as their integer values. ClaimNextRunAsync uses a
 * compare-and-set on NextRunAt, so only one caller can advance a due run.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using System.Data;
using System.Globalization;

namespace Dalsavik.Runtime.Persistence;

/// <summary>
/// SQLite-backed workflow schedule store merged into the runtime database.
/// </summary>
public sealed class SqliteRuntimeScheduleStore : IWorkflowScheduleStore
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteRuntimeScheduleStore> _log;

    /// <summary>
    /// The constructor creates the table on the spot, so the database file must be writable when
    /// the store is built.
    /// </summary>
    public SqliteRuntimeScheduleStore(string dbPath, ILogger<SqliteRuntimeScheduleStore> log)
    {
        _connectionString = $"Data Source={dbPath}";
        _log = log;
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS WorkflowSchedules (
                WorkflowId       INTEGER PRIMARY KEY,
                IsEnabled        INTEGER NOT NULL DEFAULT 0,
                ScheduleType     INTEGER NOT NULL DEFAULT 0,
                StartDateTimeUtc TEXT    NOT NULL,
                TimeZone         TEXT    NOT NULL DEFAULT 'UTC',
                CronExpression   TEXT    NULL,
                MissedRunPolicy  INTEGER NOT NULL DEFAULT 0,
                LastRunAt        TEXT    NULL,
                LastRunResult    INTEGER NULL,
                NextRunAt        TEXT    NULL,
                CreatedAt        TEXT    NOT NULL,
                UpdatedAt        TEXT    NOT NULL,
                CreatedBy        TEXT    NOT NULL DEFAULT 'system'
            );
            """;
        cmd.ExecuteNonQuery();
        // On a table just created by the statement above, LastRunResult already exists, so this
        // ALTER fails and SafeMigrate swallows the error. On a WorkflowSchedules table that lacks
        // the column, it adds the column.
        SafeMigrate(conn, "ALTER TABLE WorkflowSchedules ADD COLUMN LastRunResult INTEGER NULL;");
    }

    public async Task<WorkflowSchedule?> GetByWorkflowIdAsync(int workflowId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM WorkflowSchedules WHERE WorkflowId = $id;";
        cmd.Parameters.AddWithValue("$id", workflowId);
        using var r = await cmd.ExecuteReaderAsync();
        // Returns null when no schedule row exists for the id. The primary key allows at most one
        // match.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<IReadOnlyList<WorkflowSchedule>> GetAllEnabledAsync()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // IsEnabled is stored as 0 or 1, and only rows written as 1 are returned.
        cmd.CommandText = "SELECT * FROM WorkflowSchedules WHERE IsEnabled = 1;";
        return await ReadAll(cmd);
    }

    public async Task<IReadOnlyList<WorkflowSchedule>> GetAllAsync()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM WorkflowSchedules;";
        return await ReadAll(cmd);
    }

    public async Task UpsertAsync(WorkflowSchedule s)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // CreatedAt is absent from the update list, so an existing row keeps its first CreatedAt.
        // Every other column, including CreatedBy, is overwritten by the incoming schedule.
        cmd.CommandText = """
            INSERT INTO WorkflowSchedules
                (WorkflowId, IsEnabled, ScheduleType, StartDateTimeUtc, TimeZone, CronExpression,
                 MissedRunPolicy, LastRunAt, LastRunResult, NextRunAt, CreatedAt, UpdatedAt, CreatedBy)
            VALUES
                ($wid, $enabled, $type, $start, $tz, $cron, $miss, $last, $lres, $next, $cat, $uat, $by)
            ON CONFLICT(WorkflowId) DO UPDATE SET
                IsEnabled        = excluded.IsEnabled,
                ScheduleType     = excluded.ScheduleType,
                StartDateTimeUtc = excluded.StartDateTimeUtc,
                TimeZone         = excluded.TimeZone,
                CronExpression   = excluded.CronExpression,
                MissedRunPolicy  = excluded.MissedRunPolicy,
                LastRunAt        = excluded.LastRunAt,
                LastRunResult    = excluded.LastRunResult,
                NextRunAt        = excluded.NextRunAt,
                UpdatedAt        = excluded.UpdatedAt,
                CreatedBy        = excluded.CreatedBy;
            """;
        BindSchedule(cmd, s);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// This overload leaves LastRunResult unchanged. If no row has the id, nothing is updated and
    /// no error is raised.
    /// </summary>
    public async Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, DateTime? nextRunAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE WorkflowSchedules
            SET LastRunAt = $last, NextRunAt = $next, UpdatedAt = $uat
            WHERE WorkflowId = $wid;
            """;
        // A null date clears the column rather than keeping the old value.
        cmd.Parameters.AddWithValue("$last", lastRunAt.HasValue ? lastRunAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$next", nextRunAt.HasValue ? nextRunAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$uat", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$wid", workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Same as the three-argument overload, but it also writes LastRunResult, where null clears the
    /// stored result.
    /// </summary>
    public async Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, LastRunResult? lastRunResult, DateTime? nextRunAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE WorkflowSchedules
            SET LastRunAt = $last, LastRunResult = $lres, NextRunAt = $next, UpdatedAt = $uat
            WHERE WorkflowId = $wid;
            """;
        cmd.Parameters.AddWithValue("$last",  lastRunAt.HasValue ? lastRunAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$lres",  lastRunResult.HasValue ? (int)lastRunResult.Value : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$next",  nextRunAt.HasValue ? nextRunAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$uat",   DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$wid",   workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SetEnabledAsync(int workflowId, bool enabled)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // UpdatedAt is stamped with the current UTC time even when the flag is set to the value it
        // already had.
        cmd.CommandText = "UPDATE WorkflowSchedules SET IsEnabled=$enabled, UpdatedAt=$uat WHERE WorkflowId=$wid;";
        cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$uat", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$wid", workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(int workflowId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Deleting an id that has no row affects nothing and does not throw.
        cmd.CommandText = "DELETE FROM WorkflowSchedules WHERE WorkflowId=$wid;";
        cmd.Parameters.AddWithValue("$wid", workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Atomically advances NextRunAt only when it still matches the value
    /// the caller read at claim-scan time. Returns true when this caller
    /// won the claim; false if another instance already advanced the row.
    /// </summary>
    public async Task<bool> ClaimNextRunAsync(int workflowId, DateTime expectedNextRunAt, DateTime? newNextRunAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The match is a plain text comparison, so expectedNextRunAt must format exactly as the
        // stored value. A UTC date ends in "Z" under "O", an unspecified-kind date has no suffix,
        // and the two never match. A stored NULL NextRunAt also never equals $expected, so the
        // claim returns false.
        cmd.CommandText = """
            UPDATE WorkflowSchedules
               SET NextRunAt = $next, UpdatedAt = $now
             WHERE WorkflowId = $id AND NextRunAt = $expected;
            """;
        // Passing null for newNextRunAt clears NextRunAt once the claim succeeds.
        cmd.Parameters.AddWithValue("$next",     newNextRunAt.HasValue ? newNextRunAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$now",      DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id",       workflowId);
        cmd.Parameters.AddWithValue("$expected", expectedNextRunAt.ToString("O"));
        var rows = await cmd.ExecuteNonQueryAsync();
        // Since WorkflowId is the key, rows is 0 or 1. A 0 means another caller already changed
        // NextRunAt, or the row is gone.
        return rows > 0;
    }

    /// <summary>
    /// An empty result gives an empty list, not null.
    /// </summary>
    private static async Task<IReadOnlyList<WorkflowSchedule>> ReadAll(SqliteCommand cmd)
    {
        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<WorkflowSchedule>();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Every date is parsed with RoundtripKind. A value stored with a trailing "Z" comes back with
    /// Kind Utc, which keeps later "O" formatting identical for ClaimNextRunAsync. Nullable columns
    /// map to null, and enum columns are cast straight from their stored integer.
    /// </summary>
    private static WorkflowSchedule Map(IDataRecord r) => new()
    {
        WorkflowId      = r.GetInt32(r.GetOrdinal("WorkflowId")),
        IsEnabled       = r.GetInt32(r.GetOrdinal("IsEnabled")) == 1,
        ScheduleType    = (ScheduleType)r.GetInt32(r.GetOrdinal("ScheduleType")),
        StartDateTimeUtc = DateTime.Parse(r.GetString(r.GetOrdinal("StartDateTimeUtc")), null, DateTimeStyles.RoundtripKind),
        TimeZone        = r.GetString(r.GetOrdinal("TimeZone")),
        CronExpression  = r.IsDBNull(r.GetOrdinal("CronExpression")) ? null : r.GetString(r.GetOrdinal("CronExpression")),
        MissedRunPolicy = (MissedRunPolicy)r.GetInt32(r.GetOrdinal("MissedRunPolicy")),
        LastRunAt       = r.IsDBNull(r.GetOrdinal("LastRunAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("LastRunAt")), null, DateTimeStyles.RoundtripKind),
        LastRunResult   = r.IsDBNull(r.GetOrdinal("LastRunResult")) ? null : (LastRunResult)r.GetInt32(r.GetOrdinal("LastRunResult")),
        NextRunAt       = r.IsDBNull(r.GetOrdinal("NextRunAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("NextRunAt")), null, DateTimeStyles.RoundtripKind),
        CreatedAt       = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt")), null, DateTimeStyles.RoundtripKind),
        UpdatedAt       = DateTime.Parse(r.GetString(r.GetOrdinal("UpdatedAt")), null, DateTimeStyles.RoundtripKind),
        CreatedBy       = r.GetString(r.GetOrdinal("CreatedBy")),
    };

    /// <summary>
    /// This binds all thirteen parameters of the upsert. The parameter names must match the SQL
    /// text in UpsertAsync.
    /// </summary>
    private static void BindSchedule(SqliteCommand cmd, WorkflowSchedule s)
    {
        cmd.Parameters.AddWithValue("$wid",     s.WorkflowId);
        cmd.Parameters.AddWithValue("$enabled", s.IsEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$type",    (int)s.ScheduleType);
        // "O" writes the full round-trip form, including fractional seconds and any offset marker,
        // which Map parses back with the same Kind.
        cmd.Parameters.AddWithValue("$start",   s.StartDateTimeUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$tz",      s.TimeZone);
        cmd.Parameters.AddWithValue("$cron",    (object?)s.CronExpression ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$miss",    (int)s.MissedRunPolicy);
        cmd.Parameters.AddWithValue("$last",    s.LastRunAt.HasValue ? s.LastRunAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$lres",    s.LastRunResult.HasValue ? (int)s.LastRunResult.Value : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$next",    s.NextRunAt.HasValue ? s.NextRunAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$cat",     s.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$uat",     s.UpdatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$by",      s.CreatedBy);
    }

    /// <summary>
    /// The caller owns the returned connection and disposes it with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    private void SafeMigrate(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        try { cmd.ExecuteNonQuery(); }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1) // duplicate column
        { _log.LogDebug(ex, "[RuntimeScheduleStore] Migration already applied: {Sql}", sql); }
    }
}
