/*
 * Keeps string settings in one SQLite table keyed by setting name, with no per-user column. The
 * constructor creates the table, and each async call opens its own connection. SetAsync inserts a
 * new key or overwrites an existing one and stamps the UTC time of the write. GetAsync returns
 * null for an unknown key, and DeleteAsync on an unknown key changes nothing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Engine;
using System.Data.Common;

namespace Dalsavik.Api.Data;

/// <summary>
/// SQLite-backed store for Studio user settings.
/// Values are stored by key only, with no per-user isolation.
/// </summary>
public sealed class SqliteStudioSettingsStore : IStudioSettingsStore
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteStudioSettingsStore> _logger;

    public SqliteStudioSettingsStore(IConfiguration configuration, ILogger<SqliteStudioSettingsStore> logger)
    {
        var dbPath = SqlitePathResolver.Resolve(configuration);
        _connectionString = $"Data Source={dbPath}";
        _logger = logger;
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        // Applied on the connection that creates the schema, before the table statement runs.
        SqliteSchemaHelper.ConfigureConcurrency(conn);
        SqliteSchemaHelper.Exec(conn, @"CREATE TABLE IF NOT EXISTS StudioSettings (
    Key       TEXT NOT NULL PRIMARY KEY,
    Value     TEXT NOT NULL DEFAULT '',
    UpdatedAt TEXT NOT NULL
);");
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // Key is the primary key, so at most one row can match.
        cmd.CommandText = "SELECT Value FROM StudioSettings WHERE Key=$key;";
        cmd.Parameters.AddWithValue("$key", key);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // A missing key gives null. A stored empty string is returned as an empty string, not as
        // null.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? r.GetString(0) : null;
    }

    public async Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        _logger.LogDebug("[StudioSettings] Set key='{Key}'", key);

        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        // The upsert replaces Value and UpdatedAt when the key already exists, so repeated calls
        // leave a single row that holds the latest value.
        cmd.CommandText =
            """
            INSERT INTO StudioSettings (Key, Value, UpdatedAt)
            VALUES ($key, $val, $now)
            ON CONFLICT(Key) DO UPDATE
              SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt;
            """;
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$val", value);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes at most one row, because Key is the primary key. The affected-row count is not
    /// returned.
    /// </summary>
    public async Task DeleteAsync(string key, CancellationToken ct = default)
    {
        await using var conn = Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM StudioSettings WHERE Key=$key;";
        cmd.Parameters.AddWithValue("$key", key);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
