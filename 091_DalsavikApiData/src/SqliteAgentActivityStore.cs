// src/Dalsavik.Api.Data/SqliteAgentActivityStore.cs
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed implementation of IAgentActivityStore.
/// Ensures the AgentActivity table exists on startup.
/// </summary>
public sealed class SqliteAgentActivityStore : IAgentActivityStore
{
    /// <summary>
    /// Built from the resolved path. Each operation opens and disposes its own connection with this
    /// string.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Record and both reads run under this lock, so this instance's database work is serialized.
    /// </summary>
    private readonly object _lock = new();

    public SqliteAgentActivityStore(IConfiguration configuration)
    {
        var sqlPath    = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={sqlPath}";
        // Runs once per construction, and CREATE IF NOT EXISTS makes repeated runs harmless.
        EnsureSchema();
    }

    // ── Schema ────────────────────────────────────────────────────────────

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS AgentActivity (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                AgentId     TEXT    NOT NULL,
                EventType   TEXT    NOT NULL,
                Message     TEXT    NOT NULL,
                Severity    TEXT    NOT NULL DEFAULT 'info',
                Timestamp   TEXT    NOT NULL,
                CommandId   INTEGER,
                JobId       TEXT
            );
            CREATE INDEX IF NOT EXISTS IX_AgentActivity_AgentId_Timestamp
                ON AgentActivity (AgentId, Timestamp DESC);
            """;
        cmd.ExecuteNonQuery();
    }

    // ── IAgentActivityStore ───────────────────────────────────────────────

    public void Record(
        string  agentId,
        string  eventType,
        string  message,
        string  severity,
        long?   commandId = null,
        string? jobId     = null,
        DateTime? timestamp = null)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO AgentActivity (AgentId, EventType, Message, Severity, Timestamp, CommandId, JobId)
                VALUES ($agentId, $type, $msg, $sev, $ts, $cmdId, $jobId);
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            cmd.Parameters.AddWithValue("$type",    eventType);
            cmd.Parameters.AddWithValue("$msg",     message);
            cmd.Parameters.AddWithValue("$sev",     severity);
            // Timestamps are stored as round-trip "O" text. Ordering and the >= filter compare
            // this text, so they follow time order only when all values share one kind, such as
            // UTC with the "Z" suffix.
            cmd.Parameters.AddWithValue("$ts",      (timestamp ?? DateTime.UtcNow).ToString("O"));
            // A null commandId or jobId is written as SQL NULL, which the readers map back to
            // null.
            cmd.Parameters.AddWithValue("$cmdId",   commandId.HasValue ? (object)commandId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$jobId",   (object?)jobId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns this agent's newest entries first. A negative limit removes the upper bound in
    /// SQLite.
    /// </summary>
    public IReadOnlyList<AgentActivityEntry> GetRecent(string agentId, int limit = 100)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM AgentActivity
                WHERE AgentId = $agentId
                ORDER BY Timestamp DESC
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            cmd.Parameters.AddWithValue("$limit",   limit);

            var list = new List<AgentActivityEntry>();
            // Columns are read by name through GetOrdinal, so SELECT * keeps working if columns
            // are reordered.
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new AgentActivityEntry
                {
                    Id        = reader.GetInt64(reader.GetOrdinal("Id")),
                    AgentId   = reader.GetString(reader.GetOrdinal("AgentId")),
                    EventType = reader.GetString(reader.GetOrdinal("EventType")),
                    Message   = reader.GetString(reader.GetOrdinal("Message")),
                    Severity  = reader.GetString(reader.GetOrdinal("Severity")),
                    Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("Timestamp")), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    CommandId = reader.IsDBNull(reader.GetOrdinal("CommandId"))
                                    ? null
                                    : reader.GetInt64(reader.GetOrdinal("CommandId")),
                    JobId     = reader.IsDBNull(reader.GetOrdinal("JobId"))
                                    ? null
                                    : reader.GetString(reader.GetOrdinal("JobId")),
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Returns entries from sinceUtc onward, oldest first, capped at 10,000 rows by default.
    /// </summary>
    public IReadOnlyList<AgentActivityEntry> GetSince(
        string agentId, DateTime sinceUtc, int limit = 10_000)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM AgentActivity
                WHERE AgentId = $agentId
                  AND Timestamp >= $since
                ORDER BY Timestamp ASC
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            // The bound is formatted the same way as stored timestamps, so the text comparison
            // lines up only if sinceUtc has the same kind as the stored values.
            cmd.Parameters.AddWithValue("$since",   sinceUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$limit",   limit);

            var list = new List<AgentActivityEntry>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new AgentActivityEntry
                {
                    Id        = reader.GetInt64(reader.GetOrdinal("Id")),
                    AgentId   = reader.GetString(reader.GetOrdinal("AgentId")),
                    EventType = reader.GetString(reader.GetOrdinal("EventType")),
                    Message   = reader.GetString(reader.GetOrdinal("Message")),
                    Severity  = reader.GetString(reader.GetOrdinal("Severity")),
                    Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("Timestamp")), null, System.Globalization.DateTimeStyles.RoundtripKind),
                    CommandId = reader.IsDBNull(reader.GetOrdinal("CommandId"))
                                    ? null
                                    : reader.GetInt64(reader.GetOrdinal("CommandId")),
                    JobId     = reader.IsDBNull(reader.GetOrdinal("JobId"))
                                    ? null
                                    : reader.GetString(reader.GetOrdinal("JobId")),
                });
            }
            return list;
        }
    }

    // ── Private helpers ───────────────────────────────────────────────────

    private SqliteConnection Open()
    {
        // The caller owns the returned open connection and disposes it with using.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
