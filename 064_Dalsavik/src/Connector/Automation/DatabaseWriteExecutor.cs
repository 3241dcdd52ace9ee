/*
 * Inserts one row into a SQLite table, mapping each column to a value taken from the node's
 * resolved input. The "columnMap" JSON maps column names to source paths; when it is empty or
 * "{}", the whole input goes to "data" and the time goes to "recorded_at". Table and column names
 * are checked against an identifier pattern before they are spliced into SQL text, while values
 * are sent as parameters. The table can be created with all-TEXT columns, "onDuplicate" chooses
 * the INSERT variant, and the same command reads back changes() and last_insert_rowid().
 * ResolveValue turns each source path into a string, and ResolveDotPath walks nested JSON elements
 * or dictionaries to find it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

public sealed class DatabaseWriteExecutor : CapabilityExecutor
{
    /// <summary>Regex for safe SQLite identifiers (table names, column names).</summary>
    private static readonly Regex ValidIdentifier = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    public override string ConnectorId => "automation";
    public override string CapabilityId => "databaseWrite";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;

        var dbPath = s.GetValueOrDefault("dbPath")?.ToString() ?? string.Empty;
        var tableName = s.GetValueOrDefault("tableName")?.ToString() ?? string.Empty;
        var columnMapJson = s.GetValueOrDefault("columnMap")?.ToString() ?? string.Empty;
        // A missing setting means true; any value other than "true" in any letter case turns table
        // creation off.
        var autoCreate = s.GetValueOrDefault("autoCreateTable")?.ToString()?.Equals(
            "true", StringComparison.OrdinalIgnoreCase) ?? true;
        // Only "replace" and "ignore" change the statement; any other value gives a plain INSERT.
        var onDuplicate = s.GetValueOrDefault("onDuplicate")?.ToString() ?? "fail";

        // ── Validation ──────────────────────────────────────────────

        if (string.IsNullOrWhiteSpace(dbPath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseWrite: 'dbPath' is required.");
        if (string.IsNullOrWhiteSpace(tableName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseWrite: 'tableName' is required.");

        // ── Parse and validate column map ──────────────────────────

        Dictionary<string, string> columnMap;
        if (string.IsNullOrWhiteSpace(columnMapJson) || columnMapJson.Trim() is "{}" or "")
        {
            // Default passthrough: store resolved input as "data" column.
            columnMap = new Dictionary<string, string>
            {
                ["data"] = "__input_json__",
                ["recorded_at"] = "_timestamp",
            };
        }
        else
        {
            try
            {
                // Map values must be JSON strings, so {"temp":5} throws and fails below. The JSON
                // literal null yields an empty map, which the count check then rejects.
                columnMap = JsonSerializer.Deserialize<Dictionary<string, string>>(columnMapJson)
                            ?? new Dictionary<string, string>();
            }
            catch (JsonException ex)
            {
                Logger.LogWarning(ex, "[automation.databaseWrite] Invalid columnMap JSON for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "Column map is not valid JSON. Check the JSON syntax.");
            }
        }

        if (columnMap.Count == 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseWrite: 'columnMap' must have at least one entry.");

        // ── SQL injection guard ────────────────────────────────────

        if (!ValidIdentifier.IsMatch(tableName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"databaseWrite: table name '{tableName}' contains invalid characters.");

        // Column names go into the SQL text and into the parameter names, so each one must pass
        // the same pattern as the table name.
        foreach (var col in columnMap.Keys)
        {
            if (!ValidIdentifier.IsMatch(col))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"databaseWrite: column name '{col}' contains invalid characters.");
        }

        // ── Resolve values from input ──────────────────────────────

        var input = ResolveInput(node, ctx);
        // Values are resolved before the simulation check, so a simulated run also performs the
        // lookups.
        var resolvedValues = new Dictionary<string, string>(columnMap.Count);
        foreach (var (col, sourcePath) in columnMap)
            resolvedValues[col] = ResolveValue(sourcePath, input);

        // ── Simulation mode ────────────────────────────────────────

        if (ctx.ExecutionMode == ExecutionMode.Simulation)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { rowsAffected = 0, tableName, lastInsertRowId = (long?)null, simulated = true });

        // ── Live execution ─────────────────────────────────────────

        var connectionString = $"Data Source={dbPath}";
        await using var conn = new SqliteConnection(connectionString);
        await conn.OpenAsync(ct);

        // CREATE TABLE IF NOT EXISTS.
        if (autoCreate)
        {
            // Every column is TEXT. Because of IF NOT EXISTS, an existing table keeps its own
            // schema and is not changed to match the map.
            var columnDefs = string.Join(", ", columnMap.Keys.Select(c => $"\"{c}\" TEXT"));
            await using var createCmd = conn.CreateCommand();
            createCmd.CommandText = $"CREATE TABLE IF NOT EXISTS \"{tableName}\" ({columnDefs});";
            await createCmd.ExecuteNonQueryAsync(ct);
        }

        // Build INSERT [OR REPLACE|OR IGNORE] INTO table (cols) VALUES (@p0, @p1, ...).
        var orClause = onDuplicate switch
        {
            "replace" => "INSERT OR REPLACE",
            "ignore" => "INSERT OR IGNORE",
            _ => "INSERT",
        };

        var columns = string.Join(", ", resolvedValues.Keys.Select(c => $"\"{c}\""));
        var paramList = string.Join(", ", resolvedValues.Keys.Select(c => $"@{c}"));
        // For table "readings" with columns temp and at, this gives INSERT INTO "readings"
        // ("temp", "at") VALUES (@temp, @at); SELECT changes(), last_insert_rowid();
        var sql = $"{orClause} INTO \"{tableName}\" ({columns}) VALUES ({paramList}); SELECT changes(), last_insert_rowid();";

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;

        foreach (var (col, val) in resolvedValues)
            cmd.Parameters.AddWithValue($"@{col}", (object?)val ?? DBNull.Value);

        var rowsAffected = 0;
        long lastInsertRowId = 0;

        // The INSERT returns no rows, so the row read here comes from the trailing SELECT.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct))
        {
            var changes = reader.GetInt64(0);
            var rowId = reader.GetInt64(1);
            rowsAffected = (int)changes;
            // The row id is reported only when a row actually changed. An ignored duplicate
            // reports 0 rather than an unrelated id.
            lastInsertRowId = changes > 0 ? rowId : 0;
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            rowsAffected,
            tableName,
            lastInsertRowId,
        });
    }

    /// <summary>Extract a value from the input object using a simple dot-path.</summary>
    private static string? ResolveValue(string sourcePath, object? input)
    {
        // The current UTC time is formatted in round-trip "O" form and read separately for each
        // column that asks for it.
        if (sourcePath == "_timestamp")
            return DateTimeOffset.UtcNow.ToString("O");

        // The whole input is stored as JSON text. A null input stays null and becomes SQL NULL.
        if (sourcePath == "__input_json__")
            return input is not null ? JsonSerializer.Serialize(input) : null;

        var raw = ResolveDotPath(input, sourcePath);
        // JSON strings are unwrapped without their quotes, and other JSON values keep their raw
        // text, so 21.5 gives "21.5" and an object gives its JSON.
        return raw switch
        {
            string s => s,
            JsonElement je => je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString(),
            _ => raw?.ToString(),
        };
    }

    /// <summary>Traverse a nested dictionary using a dot-separated path.</summary>
    private static object? ResolveDotPath(object? root, string path)
    {
        // "sensor.temp" becomes ["sensor","temp"], and each part descends one level.
        var parts = path.Split('.');
        object? current = root;

        foreach (var part in parts)
        {
            if (current is JsonElement je)
            {
                // A non-object element, or a missing property, ends the walk with null.
                current = je.ValueKind == JsonValueKind.Object && je.TryGetProperty(part, out var prop)
                    ? prop
                    : null;
            }
            else if (current is Dictionary<string, object> dict)
            {
                current = dict.TryGetValue(part, out var v) ? v : null;
            }
            else
            {
                // Any other type, including at the root, stops the walk with null.
                return null;
            }

            if (current is null) return null;
        }

        return current;
    }
}
