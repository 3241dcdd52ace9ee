/*
 * Stores string variables in a SQLite table keyed by workflow id and key, so identical keys in
 * different workflows are separate values. Each method opens and disposes its own connection.
 * SetAsync overwrites an existing value, and GetAsync returns null for a key that was never set.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Runtime.Persistence;

/// <summary>
/// SQLite-backed implementation of IVariableStore, scoped per-workflow.
/// Keyspace: (WorkflowId, Key).
/// </summary>
public sealed class SqliteRuntimeVariableStore : IVariableStore
{
    private readonly string _connectionString;

    /// <summary>
    /// Building the store creates the table and index immediately, so the database path must be
    /// usable at construction.
    /// </summary>
    public SqliteRuntimeVariableStore(string dbPath)
    {
        _connectionString = $"Data Source={dbPath}";
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The composite primary key enforces one value per key within each workflow. The extra
        // index supports the per-workflow lookup in ListAsync.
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
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Variables WHERE WorkflowId=$wfId AND Key=$key;";
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key", key);
        using var r = await cmd.ExecuteReaderAsync(ct);
        // A null result means there is no such key. A stored empty string comes back as "", so
        // callers can tell an unset key from an empty value.
        return await r.ReadAsync(ct) ? r.GetString(0) : null;
    }

    public async Task SetAsync(int workflowId, string key, string value, CancellationToken ct = default)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // A second Set with the same workflow and key replaces Value and UpdatedAt instead of
        // adding a row.
        cmd.CommandText = """
            INSERT INTO Variables (WorkflowId, Key, Value, UpdatedAt)
            VALUES ($wfId, $key, $val, $now)
            ON CONFLICT(WorkflowId, Key) DO UPDATE
              SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt;
            """;
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$val", value);
        // Lower-case "o" is the same round-trip format as "O", so ListAsync can parse it back with
        // RoundtripKind.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(int workflowId, string key, CancellationToken ct = default)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Variables WHERE WorkflowId=$wfId AND Key=$key;";
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        cmd.Parameters.AddWithValue("$key", key);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<WorkflowVariable>> ListAsync(int workflowId, CancellationToken ct = default)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Results are sorted by key, and a workflow with no variables yields an empty list.
        cmd.CommandText = "SELECT WorkflowId, Key, Value, UpdatedAt FROM Variables WHERE WorkflowId=$wfId ORDER BY Key;";
        cmd.Parameters.AddWithValue("$wfId", workflowId);
        using var r = await cmd.ExecuteReaderAsync(ct);
        var list = new List<WorkflowVariable>();
        while (await r.ReadAsync(ct))
            list.Add(new WorkflowVariable(
                r.GetInt32(0), r.GetString(1), r.GetString(2),
                DateTime.Parse(r.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        return list;
    }

    /// <summary>
    /// The caller disposes the connection. A new one is opened per call.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }
}
