/*
 * Stores audit events in a SQLite table and reads them back with optional filters. The constructor
 * resolves the database path, builds the connection string and creates the table and indexes if
 * they are absent. After that, each public method opens its own connection through Open and
 * disposes it before returning. Every method catches all exceptions and logs a warning, so a
 * failure shows up as nothing written, an empty list or false, never as a thrown exception.
 * Timestamps are stored as round-trip text, so ordering and the since filter compare strings.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Data.Audit;

/// <summary>
/// Persists audit events to a SQLite database whose path comes from the configuration.
/// Each call opens its own connection.
/// </summary>
public sealed class SqliteAuditLog
{
    private readonly string                      _connectionString;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public SqliteAuditLog(
        IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<SqliteAuditLog> logger)
    {
        var dbPath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={dbPath}";
        _logger           = logger;
        // If schema creation fails, only a warning is logged and construction still succeeds; each
        // later call then fails on its own and logs its own warning.
        TryEnsureSchema();
    }

    // ── Schema ────────────────────────────────────────────────────────────────

    private void TryEnsureSchema()
    {
        try
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            // IF NOT EXISTS makes this safe to rerun on every construction, and all the statements
            // run in the single ExecuteNonQuery below. The '' defaults match the null-to-empty
            // coalescing in TryRecord. The descending timestamp index matches the ORDER BY in
            // QueryInternal.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS AuditLog (
                    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                    TimestampUtc TEXT    NOT NULL,
                    UserId       TEXT    NOT NULL DEFAULT '',
                    UserRole     TEXT    NOT NULL DEFAULT '',
                    Action       TEXT    NOT NULL,
                    ResourceType TEXT    NOT NULL DEFAULT '',
                    ResourceId   TEXT    NOT NULL DEFAULT '',
                    IpAddress    TEXT    NOT NULL DEFAULT '',
                    Outcome      TEXT    NOT NULL DEFAULT 'Success',
                    Detail       TEXT    NOT NULL DEFAULT ''
                );
                CREATE INDEX IF NOT EXISTS IX_AuditLog_UserId    ON AuditLog (UserId);
                CREATE INDEX IF NOT EXISTS IX_AuditLog_Action    ON AuditLog (Action);
                CREATE INDEX IF NOT EXISTS IX_AuditLog_Timestamp ON AuditLog (TimestampUtc DESC);
                """;
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AuditLog: could not create schema — persistence disabled.");
        }
    }

    // ── Record ────────────────────────────────────────────────────────────────

    /// <summary>Persists an event. Swallows all exceptions (logging a warning) — must never break the caller.</summary>
    public void TryRecord(AuditEvent e)
    {
        try
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            // Id is left out so AUTOINCREMENT assigns it, which means any Id set on the event is
            // ignored.
            cmd.CommandText = """
                INSERT INTO AuditLog
                    (TimestampUtc, UserId, UserRole, Action, ResourceType, ResourceId, IpAddress, Outcome, Detail)
                VALUES
                    ($ts, $uid, $role, $action, $rtype, $rid, $ip, $outcome, $detail);
                """;
            // The "O" round-trip format keeps the DateTime kind, and QueryInternal parses it back
            // with RoundtripKind.
            cmd.Parameters.AddWithValue("$ts",      e.TimestampUtc.ToString("O"));
            // Nullable fields are coalesced to '' because every column is NOT NULL. Action is not
            // coalesced, so a null Action fails the insert, and that failure is only logged.
            cmd.Parameters.AddWithValue("$uid",     e.UserId ?? string.Empty);
            cmd.Parameters.AddWithValue("$role",    e.UserRole ?? string.Empty);
            cmd.Parameters.AddWithValue("$action",  e.Action);
            cmd.Parameters.AddWithValue("$rtype",   e.ResourceType ?? string.Empty);
            cmd.Parameters.AddWithValue("$rid",     e.ResourceId ?? string.Empty);
            cmd.Parameters.AddWithValue("$ip",      e.IpAddress ?? string.Empty);
            // A null Outcome is stored as "Success", the same value as the column default.
            cmd.Parameters.AddWithValue("$outcome", e.Outcome ?? "Success");
            cmd.Parameters.AddWithValue("$detail",  e.Detail ?? string.Empty);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AuditLog: failed to persist event {Action} for user {UserId}.", e.Action, e.UserId);
        }
    }

    // ── Query ─────────────────────────────────────────────────────────────────

    /// <summary>Returns events, newest first, up to <paramref name="limit"/>.</summary>
    public IReadOnlyList<AuditEvent> Query(
        string? userId     = null,
        string? action     = null,
        string? resourceId = null,
        int     limit      = 200)
    {
        return QueryInternal(userId, action, resourceId, sinceUtc: null, limit);
    }

    /// <summary>Returns all events since the given UTC time, capped at <paramref name="limit"/>.</summary>
    public IReadOnlyList<AuditEvent> QuerySince(DateTime sinceUtc, int limit = 5000)
    {
        return QueryInternal(null, null, null, sinceUtc, limit);
    }

    /// <summary>
    /// Builds a WHERE clause from the filters that are not null and joins them with AND. For
    /// example, userId "u1" with action "login" gives "WHERE UserId = $uid AND Action = $action".
    /// Only null skips a filter, so an empty string matches rows stored with ''.
    /// </summary>
    private IReadOnlyList<AuditEvent> QueryInternal(
        string?   userId,
        string?   action,
        string?   resourceId,
        DateTime? sinceUtc,
        int       limit)
    {
        try
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();

            var where = new List<string>();
            if (userId     is not null) { where.Add("UserId = $uid");            cmd.Parameters.AddWithValue("$uid",    userId); }
            if (action     is not null) { where.Add("Action = $action");          cmd.Parameters.AddWithValue("$action", action); }
            if (resourceId is not null) { where.Add("ResourceId = $rid");         cmd.Parameters.AddWithValue("$rid",    resourceId); }
            // This compares round-trip strings as text, so it matches stored values only when both
            // use the same format and kind.
            if (sinceUtc.HasValue)       { where.Add("TimestampUtc >= $since");    cmd.Parameters.AddWithValue("$since",  sinceUtc.Value.ToString("O")); }

            // SQLite treats a negative LIMIT as no limit, and a limit of 0 returns no rows.
            cmd.Parameters.AddWithValue("$limit", limit);
            // The clause text comes only from fixed fragments, and every value is passed as a
            // parameter.
            var whereClause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : string.Empty;

            cmd.CommandText = $"""
                SELECT Id, TimestampUtc, UserId, UserRole, Action, ResourceType, ResourceId, IpAddress, Outcome, Detail
                FROM   AuditLog
                {whereClause}
                ORDER  BY TimestampUtc DESC
                LIMIT  $limit;
                """;

            var results = new List<AuditEvent>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Columns are read by position in SELECT order. GetString does not meet NULL here
                // because the schema declares every column NOT NULL.
                results.Add(new AuditEvent
                {
                    Id           = reader.GetInt64(0),
                    TimestampUtc = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    UserId       = reader.GetString(2),
                    UserRole     = reader.GetString(3),
                    Action       = reader.GetString(4),
                    ResourceType = reader.GetString(5),
                    ResourceId   = reader.GetString(6),
                    IpAddress    = reader.GetString(7),
                    Outcome      = reader.GetString(8),
                    Detail       = reader.GetString(9),
                });
            }
            return results;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AuditLog: query failed.");
            // Callers get the same empty result for a failed query as for one with no matches.
            return Array.Empty<AuditEvent>();
        }
    }

    /// <summary>Deletes a single audit log entry by ID. Returns true if a row was deleted.</summary>
    public bool TryDelete(long id)
    {
        try
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM AuditLog WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            var rows = cmd.ExecuteNonQuery();
            // Returns false when no row has this id, which is the same result as a failure.
            return rows > 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AuditLog: failed to delete entry {Id}.", id);
            return false;
        }
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private SqliteConnection Open()
    {
        // Every caller wraps the returned connection in using, so it is closed at the end of each
        // call.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
