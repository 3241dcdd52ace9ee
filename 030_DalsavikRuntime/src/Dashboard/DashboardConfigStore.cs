/*
 * Keeps one dashboard configuration overlay as a JSON string in a single-row SQLite table. The
 * constructor creates the table if it is absent, Get reads and deserializes the row, and Save
 * serializes and upserts it. Each call opens and disposes its own connection through Open.
 */
using Microsoft.Data.Sqlite;
using Dalsavik.Core.Dashboard;
using System.Text.Json;

namespace Dalsavik.Runtime.Dashboard;

public sealed class DashboardConfigStore
{
    private readonly string _connectionString;

    /// <summary>
    /// Names are written in camelCase but matched case-insensitively on read, so stored keys cased
    /// differently still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public DashboardConfigStore(string dbPath)
    {
        _connectionString = $"Data Source={dbPath}";
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // CHECK (Id = 1) allows at most one row.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS DashboardConfigOverlay (
                Id         INTEGER PRIMARY KEY CHECK (Id = 1),
                OverlayJson TEXT NOT NULL DEFAULT '{}'
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public DashboardConfigOverlay Get()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT OverlayJson FROM DashboardConfigOverlay WHERE Id=1;";
        var json = cmd.ExecuteScalar() as string;
        // Before the first Save there is no row, so ExecuteScalar yields null and a default
        // overlay is returned.
        if (string.IsNullOrWhiteSpace(json))
            return new DashboardConfigOverlay();

        try
        {
            return JsonSerializer.Deserialize<DashboardConfigOverlay>(json, JsonOpts)
                   ?? new DashboardConfigOverlay();
        }
        catch (JsonException)
        {
            // Malformed stored JSON is read as an empty overlay instead of throwing.
            return new DashboardConfigOverlay();
        }
    }

    public void Save(DashboardConfigOverlay overlay)
    {
        var json = JsonSerializer.Serialize(overlay, JsonOpts);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The first Save inserts row 1, and later calls replace its JSON.
        cmd.CommandText = """
            INSERT INTO DashboardConfigOverlay (Id, OverlayJson) VALUES (1, $json)
            ON CONFLICT(Id) DO UPDATE SET OverlayJson = excluded.OverlayJson;
            """;
        cmd.Parameters.AddWithValue("$json", json);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The returned connection is already open, and the caller disposes it.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
