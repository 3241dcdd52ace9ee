using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>Kiosk display layout.</summary>
public sealed class DisplayConfig
{
    public List<DisplayWidget> Widgets { get; set; } = new();

    /// <summary>Page reload interval; 0 turns reloading off.</summary>
    public int RefreshSeconds { get; set; } = 15;

    public static DisplayConfig Default() => new()
    {
        Widgets =
        [
            new() { Type = "status", Title = "Status" },
            new() { Type = "schedule", Title = "Next run" },
            new() { Type = "recentJobs", Title = "Recent runs" },
            new() { Type = "variables", Title = "Values" },
        ],
    };
}

/// <summary>One tile on the display: status, schedule, recentJobs, variables or variable (one key).</summary>
public sealed class DisplayWidget
{
    public string Type { get; set; } = "status";
    public string? Title { get; set; }
    public string? VariableKey { get; set; }
}

/// <summary>Stores the display config as one JSON row in the runtime database, like <see cref="DashboardConfigStore"/>.</summary>
public sealed class DisplayConfigStore
{
    private readonly string _connectionString;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public DisplayConfigStore(string dbPath)
    {
        _connectionString = $"Data Source={dbPath}";
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS DisplayConfig (
                Id         INTEGER PRIMARY KEY CHECK (Id = 1),
                ConfigJson TEXT NOT NULL DEFAULT '{}'
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public DisplayConfig Get()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ConfigJson FROM DisplayConfig WHERE Id=1;";
        if (cmd.ExecuteScalar() is not string json || string.IsNullOrWhiteSpace(json))
            return DisplayConfig.Default();
        try
        {
            return JsonSerializer.Deserialize<DisplayConfig>(json, JsonOpts) ?? DisplayConfig.Default();
        }
        catch (JsonException)
        {
            return DisplayConfig.Default();
        }
    }

    public void Save(DisplayConfig config)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO DisplayConfig (Id, ConfigJson) VALUES (1, $json)
            ON CONFLICT(Id) DO UPDATE SET ConfigJson = excluded.ConfigJson;
            """;
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(config, JsonOpts));
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
