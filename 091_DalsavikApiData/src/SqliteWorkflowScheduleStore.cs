/*
 * Persists one scheduling record per workflow in a SQLite table, keyed by the workflow id. The
 * constructor resolves the database path and creates the table, so the schema exists before any
 * read or write. Every public method opens its own connection, runs one parameterised statement
 * and disposes the connection when it returns. Timestamps are written as round-trip ("O") text and
 * parsed back in Map with RoundtripKind, enums and booleans are stored as integers, and
 * ClaimNextRunAsync relies on that exact text form to compare-and-set NextRunAt.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite implementation of <see cref="IWorkflowScheduleStore"/>. The table is created on construction if missing.
/// </summary>
public sealed class SqliteWorkflowScheduleStore : IWorkflowScheduleStore
{
    /// <summary>
    /// Built once in the constructor; Open creates a fresh connection from it on every call.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteWorkflowScheduleStore> _logger;

    public SqliteWorkflowScheduleStore(IConfiguration configuration, ILogger<SqliteWorkflowScheduleStore> logger)
    {
        var dbPath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={dbPath}";
        _logger = logger;
        // Runs synchronously inside the constructor, so creating the store fails if the database
        // cannot be opened or the DDL fails.
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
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
        // CREATE TABLE IF NOT EXISTS leaves an existing table's columns as they are, which is why
        // the missing-column case is handled separately below.
        cmd.ExecuteNonQuery();
        // Idempotent back-fill for databases created before LastRunResult existed.
        SafeMigrate(conn, "ALTER TABLE WorkflowSchedules ADD COLUMN LastRunResult INTEGER NULL;");
    }

    public async Task<WorkflowSchedule?> GetByWorkflowIdAsync(int workflowId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM WorkflowSchedules WHERE WorkflowId = $id;";
        cmd.Parameters.AddWithValue("$id", workflowId);
        using var r = await cmd.ExecuteReaderAsync();
        // WorkflowId is the primary key, so at most one row comes back, and the result is null
        // when there is none.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<IReadOnlyList<WorkflowSchedule>> GetAllEnabledAsync()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM WorkflowSchedules WHERE IsEnabled = 1;";
        return await ReadAll(cmd);
    }

    /// <summary>Returns every schedule regardless of enabled state.</summary>
    public async Task<IReadOnlyList<WorkflowSchedule>> GetAllAsync()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM WorkflowSchedules;";
        return await ReadAll(cmd);
    }

    /// <summary>
    /// Inserts a new row or overwrites an existing row with the same WorkflowId. CreatedAt is
    /// missing from the SET list, so an update keeps the first insert's CreatedAt while CreatedBy
    /// and every other column take the new values.
    /// </summary>
    public async Task UpsertAsync(WorkflowSchedule s)
    {
        _logger.LogDebug("[ScheduleStore] Upsert workflowId={WorkflowId} type={Type} enabled={Enabled} nextRun={NextRun}",
            s.WorkflowId, s.ScheduleType, s.IsEnabled, s.NextRunAt);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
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
        cmd.Parameters.AddWithValue("$wid", s.WorkflowId);
        cmd.Parameters.AddWithValue("$enabled", s.IsEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$type", (int)s.ScheduleType);
        // "O" keeps the DateTime Kind in the text: a Utc value ends in Z, a Local value carries an
        // offset and an Unspecified value has neither. Map restores that Kind when it parses the
        // text.
        cmd.Parameters.AddWithValue("$start", s.StartDateTimeUtc.ToString("O"));
        cmd.Parameters.AddWithValue("$tz", s.TimeZone);
        // Null optional values must be sent as DBNull.Value; the nullable fields below use the
        // same pattern.
        cmd.Parameters.AddWithValue("$cron", (object?)s.CronExpression ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$miss", (int)s.MissedRunPolicy);
        cmd.Parameters.AddWithValue("$last", s.LastRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$lres", s.LastRunResult.HasValue ? (int)s.LastRunResult.Value : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$next", s.NextRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$cat", s.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$uat", s.UpdatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$by", s.CreatedBy);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Leaves LastRunResult untouched and always stamps UpdatedAt with the current UTC time. If no
    /// row has this id, nothing changes and no error is raised.
    /// </summary>
    public async Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, DateTime? nextRunAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            UPDATE WorkflowSchedules
               SET LastRunAt = $last, NextRunAt = $next, UpdatedAt = $now
             WHERE WorkflowId = $id;
            """;
        cmd.Parameters.AddWithValue("$last", lastRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$next", nextRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Unlike the three-argument overload, this also writes LastRunResult, so passing null clears
    /// any stored result.
    /// </summary>
    public async Task UpdateRunTimesAsync(int workflowId, DateTime? lastRunAt, LastRunResult? lastRunResult, DateTime? nextRunAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            UPDATE WorkflowSchedules
               SET LastRunAt = $last, LastRunResult = $lres, NextRunAt = $next, UpdatedAt = $now
             WHERE WorkflowId = $id;
            """;
        cmd.Parameters.AddWithValue("$last", lastRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$lres", lastRunResult.HasValue ? (int)lastRunResult.Value : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$next", nextRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Affects nothing when the id has no row; the log line is still written.
    /// </summary>
    public async Task SetEnabledAsync(int workflowId, bool enabled)
    {
        _logger.LogInformation("[ScheduleStore] SetEnabled workflowId={WorkflowId} enabled={Enabled}", workflowId, enabled);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE WorkflowSchedules SET IsEnabled = $e, UpdatedAt = $now WHERE WorkflowId = $id;";
        cmd.Parameters.AddWithValue("$e", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deleting an id that has no row is a no-op.
    /// </summary>
    public async Task DeleteAsync(int workflowId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM WorkflowSchedules WHERE WorkflowId = $id;";
        cmd.Parameters.AddWithValue("$id", workflowId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Compare-and-set on NextRunAt: the row is advanced only if it still holds the expected value.
    /// Of two callers that read the same NextRunAt and try to claim it, the first update matches
    /// and returns true; the second finds the new value, matches no row and returns false. A row
    /// whose NextRunAt is NULL never matches, because NULL = x is not true in SQL.
    /// </summary>
    public async Task<bool> ClaimNextRunAsync(int workflowId, DateTime expectedNextRunAt, DateTime? newNextRunAt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            UPDATE WorkflowSchedules
               SET NextRunAt = $next, UpdatedAt = $now
             WHERE WorkflowId = $id AND NextRunAt = $expected;
            """;
        cmd.Parameters.AddWithValue("$next", newNextRunAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", workflowId);
        // The match is a plain text comparison, so expectedNextRunAt must format exactly as the
        // stored string. The same instant with a different Kind, for example Local instead of Utc,
        // produces different text and the claim fails. A value read back through Map keeps its
        // Kind and therefore reproduces the stored text.
        cmd.Parameters.AddWithValue("$expected", expectedNextRunAt.ToString("O"));
        // The row count is at most one because WorkflowId is the primary key.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// The reader is disposed before the list is returned, but the connection belongs to the
    /// caller's using block.
    /// </summary>
    private static async Task<IReadOnlyList<WorkflowSchedule>> ReadAll(SqliteCommand cmd)
    {
        var list = new List<WorkflowSchedule>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Columns are looked up by name, so the order of SELECT * does not matter. Enum columns are
    /// cast without a range check, so any stored integer becomes an enum value. IsEnabled treats
    /// any non-zero value as true. DateTime.Parse gets a null provider, which means the current
    /// culture.
    /// </summary>
    private static WorkflowSchedule Map(SqliteDataReader r) => new()
    {
        WorkflowId = r.GetInt32(r.GetOrdinal("WorkflowId")),
        IsEnabled = r.GetInt32(r.GetOrdinal("IsEnabled")) != 0,
        ScheduleType = (ScheduleType)r.GetInt32(r.GetOrdinal("ScheduleType")),
        StartDateTimeUtc = DateTime.Parse(r.GetString(r.GetOrdinal("StartDateTimeUtc")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        TimeZone = r.GetString(r.GetOrdinal("TimeZone")),
        CronExpression = r.IsDBNull(r.GetOrdinal("CronExpression")) ? null : r.GetString(r.GetOrdinal("CronExpression")),
        MissedRunPolicy = (MissedRunPolicy)r.GetInt32(r.GetOrdinal("MissedRunPolicy")),
        LastRunAt = r.IsDBNull(r.GetOrdinal("LastRunAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("LastRunAt")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        LastRunResult = HasColumn(r, "LastRunResult") && !r.IsDBNull(r.GetOrdinal("LastRunResult"))
            ? (LastRunResult)r.GetInt32(r.GetOrdinal("LastRunResult"))
            : null,
        NextRunAt = r.IsDBNull(r.GetOrdinal("NextRunAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("NextRunAt")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        UpdatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("UpdatedAt")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        CreatedBy = r.GetString(r.GetOrdinal("CreatedBy"))
    };

    /// <summary>
    /// The caller owns the returned connection and must dispose it. The connection is opened
    /// synchronously, even when the caller is async.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Passes the migration statement and the already-open connection to
    /// SqliteSchemaHelper.SafeMigrate.
    /// </summary>
    private void SafeMigrate(SqliteConnection conn, string sql)
        => SqliteSchemaHelper.SafeMigrate(conn, sql);

    /// <summary>
    /// A linear scan over the result's columns. Map uses it so that a result without a
    /// LastRunResult column maps that field to null instead of failing in GetOrdinal.
    /// </summary>
    private static bool HasColumn(SqliteDataReader r, string name)
    {
        for (var i = 0; i < r.FieldCount; i++)
            if (r.GetName(i) == name) return true;
        return false;
    }
}
