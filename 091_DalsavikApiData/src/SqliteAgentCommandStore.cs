/*
 * Keeps a per-agent command queue in a SQLite table whose schema is created when the store is
 * constructed. Enqueue adds a row, GetPending returns unpicked rows still inside their age window,
 * MarkPickedUp stamps them, and Complete records the outcome. ReleaseIncompleteShutdowns and
 * CancelPendingLifecycleCommands adjust pending lifecycle rows, and GetRecent lists history. Every
 * public method takes the same instance lock and opens its own short-lived connection, so calls on
 * one instance run one at a time. Timestamps are stored as UTC round-trip ("O") strings, so
 * comparing them as text orders them by time.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Data;

/// <summary>
/// Durable SQLite-backed command queue for remote agents. Survives API restarts.
/// Commands are queued here until the agent polls.
/// </summary>
public sealed class SqliteAgentCommandStore : IAgentCommandStore
{
    /// <summary>
    /// Built once from the resolved file path and reused for every connection this store opens.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteAgentCommandStore> _logger;
    /// <summary>
    /// Serializes all public operations on this instance. It does not coordinate with other
    /// processes or other store instances that use the same file.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Creates the table and index before the store is used, so a bad path or a locked file fails
    /// here rather than on the first enqueue.
    /// </summary>
    public SqliteAgentCommandStore(IConfiguration configuration, ILogger<SqliteAgentCommandStore> logger)
    {
        var path = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={path}";
        _logger = logger;
        EnsureSchema();
    }

    /// <summary>
    /// Both statements use IF NOT EXISTS, so they are harmless on every start. The index on
    /// (AgentId, PickedUpAt) matches the filter in GetPending.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS AgentCommands (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                AgentId         TEXT    NOT NULL,
                CommandType     TEXT    NOT NULL,
                Payload         TEXT,
                CreatedAt       TEXT    NOT NULL,
                CreatedByUserId TEXT,
                PickedUpAt      TEXT,
                CompletedAt     TEXT,
                Success         INTEGER,
                ResultMessage   TEXT
            );
            CREATE INDEX IF NOT EXISTS IX_AgentCommands_AgentId_PickedUp
                ON AgentCommands (AgentId, PickedUpAt);
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the new row id. A null payload or user id is stored as SQL NULL rather than an empty
    /// string.
    /// </summary>
    public long Enqueue(string agentId, string commandType, string? payload, string? createdByUserId = null)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The trailing SELECT runs on the same connection as the INSERT, so
            // last_insert_rowid() returns the id of this row.
            cmd.CommandText = """
                INSERT INTO AgentCommands (AgentId, CommandType, Payload, CreatedAt, CreatedByUserId)
                VALUES ($agentId, $type, $payload, $createdAt, $userId);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            cmd.Parameters.AddWithValue("$type", commandType);
            cmd.Parameters.AddWithValue("$payload", payload ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$createdAt", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$userId", createdByUserId ?? (object)DBNull.Value);

            // Falls back to 0 if the scalar comes back null.
            var id = (long)(cmd.ExecuteScalar() ?? 0L);
            _logger.LogInformation("[AgentCommand] Enqueued #{Id} {Type} for agent '{AgentId}'.", id, commandType, agentId);
            return id;
        }
    }

    /// <summary>
    /// Does not set PickedUpAt, so the same rows keep coming back until MarkPickedUp is called for
    /// them.
    /// </summary>
    public IReadOnlyList<AgentCommand> GetPending(string agentId, int limit = 10)
    {
        lock (_lock)
        {
            // A command of another type is visible for only 5 minutes. For example, one created 6
            // minutes ago is skipped, while a Pause created 2 days ago is still returned because
            // it falls inside the 7-day window.
            var shortCutoff = DateTime.UtcNow.AddMinutes(-5).ToString("O");
            var lifecycleCutoff = DateTime.UtcNow.AddDays(-7).ToString("O");

            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM AgentCommands
                WHERE AgentId = $agentId
                  AND PickedUpAt IS NULL
                  AND (
                    (CommandType IN ('Pause', 'Resume', 'Shutdown') AND CreatedAt >= $lifecycleCutoff)
                    OR CreatedAt >= $shortCutoff
                  )
                ORDER BY CreatedAt ASC
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            cmd.Parameters.AddWithValue("$shortCutoff", shortCutoff);
            cmd.Parameters.AddWithValue("$lifecycleCutoff", lifecycleCutoff);
            cmd.Parameters.AddWithValue("$limit", limit);
            return ReadAll(cmd);
        }
    }

    /// <summary>
    /// The PickedUpAt IS NULL guard keeps the first pickup time, so a repeated call for an id that
    /// is already stamped, or for an unknown id, changes nothing.
    /// </summary>
    public void MarkPickedUp(long commandId)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE AgentCommands SET PickedUpAt = $at WHERE Id = $id AND PickedUpAt IS NULL;";
            cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$id", commandId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Has no pickup or completion guard: it can complete a row that was never picked up, and a
    /// second call overwrites the earlier result. Success is stored as 1 or 0.
    /// </summary>
    public void Complete(long commandId, bool success, string? message)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE AgentCommands
                SET CompletedAt = $at, Success = $success, ResultMessage = $msg
                WHERE Id = $id;
                """;
            cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$success", success ? 1 : 0);
            cmd.Parameters.AddWithValue("$msg", message ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$id", commandId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Clearing PickedUpAt on unfinished Shutdown rows makes GetPending return them again, provided
    /// they are under 7 days old.
    /// </summary>
    public void ReleaseIncompleteShutdowns(string agentId)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE AgentCommands
                SET PickedUpAt = NULL
                WHERE AgentId = $agentId
                  AND CommandType = 'Shutdown'
                  AND CompletedAt IS NULL;
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            var released = cmd.ExecuteNonQuery();
            if (released > 0)
                _logger.LogInformation("[AgentCommand] Released {Count} incomplete Shutdown command(s) for agent '{AgentId}'.", released, agentId);
        }
    }

    /// <summary>
    /// Deletes only unpicked Pause and Resume rows whose type differs from keepCommandType. For
    /// example, a keep value of "Pause" removes pending Resume rows. Shutdown rows are never
    /// touched.
    /// </summary>
    public void CancelPendingLifecycleCommands(string agentId, string keepCommandType)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                DELETE FROM AgentCommands
                WHERE AgentId = $agentId
                  AND PickedUpAt IS NULL
                  AND CommandType IN ('Pause', 'Resume')
                  AND CommandType <> $keepType;
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            cmd.Parameters.AddWithValue("$keepType", keepCommandType);
            var removed = cmd.ExecuteNonQuery();
            if (removed > 0)
                _logger.LogInformation(
                    "[AgentCommand] Cancelled {Count} superseded lifecycle command(s) for agent '{AgentId}' (keeping {Keep}).",
                    removed, agentId, keepCommandType);
        }
    }

    /// <summary>
    /// Returns rows in every state, newest first, limited by the limit argument.
    /// </summary>
    public IReadOnlyList<AgentCommand> GetRecent(string agentId, int limit = 50)
    {
        lock (_lock)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM AgentCommands
                WHERE AgentId = $agentId
                ORDER BY CreatedAt DESC
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$agentId", agentId);
            cmd.Parameters.AddWithValue("$limit", limit);
            return ReadAll(cmd);
        }
    }

    /// <summary>
    /// Returns an empty list when no rows match. The reader is disposed before the list is
    /// returned.
    /// </summary>
    private static List<AgentCommand> ReadAll(SqliteCommand cmd)
    {
        var results = new List<AgentCommand>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            results.Add(MapRow(reader));
        return results;
    }

    /// <summary>
    /// Looks up columns by name, so the mapping does not depend on column order in SELECT *.
    /// </summary>
    private static AgentCommand MapRow(SqliteDataReader r) => new()
    {
        Id              = r.GetInt64(r.GetOrdinal("Id")),
        AgentId         = r.GetString(r.GetOrdinal("AgentId")),
        CommandType     = r.GetString(r.GetOrdinal("CommandType")),
        Payload         = r.IsDBNull(r.GetOrdinal("Payload")) ? null : r.GetString(r.GetOrdinal("Payload")),
        CreatedAt       = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt")), null, System.Globalization.DateTimeStyles.RoundtripKind),
        CreatedByUserId = r.IsDBNull(r.GetOrdinal("CreatedByUserId")) ? null : r.GetString(r.GetOrdinal("CreatedByUserId")),
        PickedUpAt      = r.IsDBNull(r.GetOrdinal("PickedUpAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("PickedUpAt"))),
        CompletedAt     = r.IsDBNull(r.GetOrdinal("CompletedAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("CompletedAt"))),
        Success         = r.IsDBNull(r.GetOrdinal("Success")) ? null : r.GetInt32(r.GetOrdinal("Success")) == 1,
        ResultMessage   = r.IsDBNull(r.GetOrdinal("ResultMessage")) ? null : r.GetString(r.GetOrdinal("ResultMessage"))
    };

    /// <summary>
    /// Returns an opened connection, and the caller must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
