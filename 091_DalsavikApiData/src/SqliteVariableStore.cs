/*
 * Stores string variables per workflow id in SQLite, one row per workflow id and key pair. The
 * constructor creates the table and its index, and each get, set, delete and list call then opens
 * its own connection. Writes are upserts that stamp an ISO 8601 UTC time, which the list call
 * parses back into a DateTime.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Data;

/// <summary>
/// Persists workflow variables in the same SQLite file as templates, scoped by WorkflowId.
/// </summary>
public sealed class SqliteVariableStore : IVariableStore
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteVariableStore> _logger;

    public SqliteVariableStore(IConfiguration configuration, ILogger<SqliteVariableStore> logger)
    {
        var path = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={path}";
        _logger = logger;
        // Runs on construction, so the Variables table exists before the first read or write.
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Both statements go in one command text; the composite primary key makes each key unique
        // within a workflow but reusable across workflows.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS Variables (
                WorkflowId  INTEGER NOT NULL,
                Key         TEXT    NOT NULL,
                Value       TEXT    NOT NULL DEFAULT '',
                UpdatedAt   TEXT    NOT NULL,
                PRIMARY KEY (WorkflowId, Key)
            );
            CREATE INDEX IF NOT EXISTS IX_Variables_WorkflowId ON Variables(WorkflowId);
            """;
        cmd.ExecuteNonQuery();
    }

    public async Task<string?> GetAsync(int workflowId, string key, CancellationToken ct = default)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Variables WHERE WorkflowId=$wfId AND Key=$key;";
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key",  key);
        using var r = await cmd.ExecuteReaderAsync(ct);
        // Returns null only when no row exists; a stored empty string comes back as "", not null.
        return await r.ReadAsync(ct) ? r.GetString(0) : null;
    }

    /// <summary>
    /// Inserts the variable or updates its existing value in one round-trip.
    /// </summary>
    public async Task SetAsync(int workflowId, string key, string value, CancellationToken ct = default)
    {
        // Only the workflow id and key are logged; the value is not.
        _logger.LogDebug("[Variables] Set workflowId={WorkflowId} key='{Key}'", workflowId, key);
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO Variables (WorkflowId, Key, Value, UpdatedAt)
            VALUES ($wfId, $key, $val, $now)
            ON CONFLICT(WorkflowId, Key) DO UPDATE
              SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt;
            """;
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key",  key);
        cmd.Parameters.AddWithValue("$val",  value);
        // The "o" format keeps the UTC marker, so ListAsync can restore a UTC DateTime from it.
        cmd.Parameters.AddWithValue("$now",  DateTime.UtcNow.ToString("o"));
        // A repeated set of the same key replaces its value and refreshes UpdatedAt, leaving one
        // row.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Idempotent delete: removing a non-existent key is a no-op.
    /// </summary>
    public async Task DeleteAsync(int workflowId, string key, CancellationToken ct = default)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Variables WHERE WorkflowId=$wfId AND Key=$key;";
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key",  key);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<WorkflowVariable>> ListAsync(int workflowId, CancellationToken ct = default)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Results are sorted by key; an unknown workflow id returns an empty list.
        cmd.CommandText = "SELECT WorkflowId, Key, Value, UpdatedAt FROM Variables WHERE WorkflowId=$wfId ORDER BY Key;";
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<WorkflowVariable>();
        while (await r.ReadAsync(ct))
            list.Add(new WorkflowVariable(r.GetInt32(0), r.GetString(1), r.GetString(2),
                DateTime.Parse(r.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        return list;
    }

    private SqliteConnection Open()
    {
        // A new connection per call, disposed by the caller's using statement.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
