using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Automation / databaseUpsert
/// -----------------------------
/// Inserts a row into a SQLite database table, or updates the existing row
/// when one already exists for the same natural key.
///
/// Node settings
///   dbPath          : string — path to the .sqlite/.db file  (required)
///   tableName       : string — target table                   (required)
///   columnMap       : string — JSON map of column→input path
///                     e.g. {"serial":"name","data":"measurements","recorded_at":"_timestamp"}
///                     (default: {"data":"__input_json__","recorded_at":"_timestamp"})
///   conflictKeys    : string — comma-separated column name(s) that together
///                     form the table's unique constraint / natural key
///                     (required, e.g. "serial" or "deployment_id, recorded_at")
///   autoCreateTable : bool   — create the table when it doesn't exist
///                              (default: true)
///   updateTimestamp : bool   — set 'updated_at' to the current UTC time on
///                              every upsert (default: true)
///
/// How the upsert works
///   • If no row exists for the conflict key(s): INSERT a new row — every
///     column from columnMap is set on insert.
///   • If a row already exists: UPDATE it, overwriting every *non-conflict* column from
///     columnMap (the conflict-key columns are never changed), plus the optional
///     updated_at column. This is a FULL merge update: every non-key column
///     that this node maps gets rewritten on each update — so configure
///     columnMap to cover the columns you wish to keep fresh, and leave any
///     you don't rewrite out of columnMap so their stored values are preserved.
///
/// Column source paths:
///   _timestamp       → current UTC time (ISO 8601), resolved at execution
///   __input_json__   → entire upstream input payload serialised to JSON
///   dot-path         → e.g. "payload.serial" navigates the upstream JSON object
/// </summary>
public sealed class DatabaseUpsertExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "databaseUpsert";

    private static readonly Regex ValidIdentifier =
        new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var dbPath = settings.GetValueOrDefault("dbPath")?.ToString() ?? string.Empty;
        var tableName = settings.GetValueOrDefault("tableName")?.ToString() ?? string.Empty;
        var columnMapJson = settings.GetValueOrDefault("columnMap")?.ToString() ?? string.Empty;
        var conflictKeysRaw = settings.GetValueOrDefault("conflictKeys")?.ToString() ?? string.Empty;
        // Any value other than "true", such as "false" or "1", turns the flag off. Only an absent
        // setting defaults to true.
        var autoCreate = settings.GetValueOrDefault("autoCreateTable")?.ToString()
                                    ?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? true;
        var updateTs = settings.GetValueOrDefault("updateTimestamp")?.ToString()
                                      ?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? true;

        if (string.IsNullOrWhiteSpace(dbPath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseUpsert: 'dbPath' is required.");
        if (string.IsNullOrWhiteSpace(tableName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseUpsert: 'tableName' is required.");
        if (string.IsNullOrWhiteSpace(conflictKeysRaw))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseUpsert: 'conflictKeys' is required — specify the column(s) that form the unique constraint.");

        Dictionary<string, string> colMap;
        // Both a blank map and "{}" fall back to the default map, which stores the whole input in
        // "data" and the time in "recorded_at".
        if (string.IsNullOrWhiteSpace(columnMapJson) || columnMapJson.Trim() is "{}" or "")
        {
            colMap = new Dictionary<string, string> { ["data"] = "__input_json__", ["recorded_at"] = "_timestamp" };
        }
        else
        {
            try
            {
                // A JSON null deserialises to null and is turned into an empty map, which the
                // count check below then rejects.
                colMap = JsonSerializer.Deserialize<Dictionary<string, string>>(columnMapJson) ?? new();
            }
            catch (JsonException ex)
            {
                Logger.LogWarning(ex, "[automation.databaseUpsert] Invalid columnMap JSON for node '{NodeId}'.",
                    node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "Column map is not valid JSON. Check the JSON syntax.");
            }
        }

        if (colMap.Count == 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseUpsert: 'columnMap' must have at least one entry.");

        var conflictKeys = conflictKeysRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        if (conflictKeys.Count == 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseUpsert: 'conflictKeys' produced an empty list after parsing.");

        // Identifiers are spliced into the SQL text, since they cannot be bound as parameters.
        // Only names of the form letter or underscore followed by letters, digits or underscores
        // are allowed.
        if (!ValidIdentifier.IsMatch(tableName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"databaseUpsert: table name '{tableName}' contains invalid characters.");
        foreach (var key in colMap.Keys)
            if (!ValidIdentifier.IsMatch(key))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"databaseUpsert: column name '{key}' contains invalid characters.");
        foreach (var ck in conflictKeys)
        {
            if (!ValidIdentifier.IsMatch(ck))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"databaseUpsert: conflict key '{ck}' contains invalid characters.");
            // The conflict keys must be part of the insert. Otherwise the UNIQUE columns would be
            // NULL, and in SQLite NULLs never collide with each other.
            if (!colMap.ContainsKey(ck))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"databaseUpsert: conflict key '{ck}' is not present in columnMap.");
        }

        var input = ResolveInput(node, ctx);
        // The extra slot leaves room for updated_at.
        var resolved = new Dictionary<string, string>(colMap.Count + 1);
        foreach (var (col, srcPath) in colMap)
            resolved[col] = ResolveValue(srcPath, input);

        if (updateTs)
            resolved["updated_at"] = DateTimeOffset.UtcNow.ToString("O");

        // The dry run returns only after the settings have been validated and the values resolved.
        // No connection is opened and no file is touched.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { db_path = "dry_run", upsert_rows = 0, table = tableName, dry_run = true });

        var connectionString = $"Data Source={dbPath}";
        await using var sqliteCon = new SqliteConnection(connectionString);
        await sqliteCon.OpenAsync(ct);

        if (autoCreate)
        {
            // Every conflict key is already a key of resolved, since each one must appear in
            // columnMap, so the Union adds nothing new. All columns are created as TEXT, which
            // matches the string values that ResolveValue produces.
            var allCols = resolved.Keys.Union(conflictKeys).Distinct().ToList();
            var colDefs = string.Join(", ", allCols.Select(c => $"\"{c}\" TEXT"));
            // The UNIQUE constraint is required for the ON CONFLICT target further down to match a
            // constraint. An existing table that lacks a matching unique index will make the
            // upsert statement fail.
            var uniqueDef = "UNIQUE(" + string.Join(", ", conflictKeys.Select(k => $"\"{k}\"")) + ")";
            await using var createCmd = sqliteCon.CreateCommand();
            createCmd.CommandText = $"CREATE TABLE IF NOT EXISTS \"{tableName}\" ({colDefs}, {uniqueDef});";
            await createCmd.ExecuteNonQueryAsync(ct);
        }

        // A conflict key such as "serial" becomes the condition "serial"=@ck_serial. Parameter
        // names reuse the column names, which is possible because every identifier has already
        // passed ValidIdentifier.
        var whereClause = string.Join(" AND ", conflictKeys.Select(k => $"\"{k}\"=@ck_{k}"));
        long existingCount = 0;
        // The existence check only decides whether the result is reported as "updated" or
        // "inserted". If it fails, for example because the table is missing while autoCreate is
        // off, the count stays 0 and the write still runs.
        try
        {
            await using var existsCmd = sqliteCon.CreateCommand();
            existsCmd.CommandText = $"SELECT COUNT(*) FROM \"{tableName}\" WHERE {whereClause}";
            foreach (var ck in conflictKeys)
                existsCmd.Parameters.AddWithValue($"@ck_{ck}",
                    resolved.GetValueOrDefault(ck) ?? (object)DBNull.Value);
            var scalar = await existsCmd.ExecuteScalarAsync(ct);
            // SQLite returns COUNT(*) as a 64-bit integer, so the value is unboxed directly as
            // long.
            existingCount = (long)(scalar ?? 0L);
        }
        catch (System.Exception ex)
        {
            Logger.LogDebug(ex, "[automation.databaseUpsert] Existence check failed — treating as 0 existing rows.");
        }

        var cols = string.Join(", ", resolved.Keys.Select(c => $"\"{c}\""));
        var vals = string.Join(", ", resolved.Keys.Select(c => $"@{c}"));
        var conflictCols = string.Join(", ", conflictKeys.Select(k => $"\"{k}\""));
        // The comparison is case-insensitive here because SQLite column names are
        // case-insensitive. A key that differs only in case must still count as a conflict column.
        var updateable = resolved.Keys.Where(c => !conflictKeys.Contains(c, StringComparer.OrdinalIgnoreCase))
            .ToList();

        string sql;
        // When every mapped column is a conflict key, there is nothing to put in a SET clause. In
        // that case an existing row is left unchanged and the affected count comes back as 0.
        if (updateable.Count > 0)
        {
            var updateSet = string.Join(", ",
                updateable.Select(c => $"\"{c}\"=excluded.\"{c}\""));
            sql = $"INSERT INTO \"{tableName}\" ({cols}) VALUES ({vals}) " +
                  $"ON CONFLICT({conflictCols}) DO UPDATE SET {updateSet};";
        }
        else
        {
            sql = $"INSERT OR IGNORE INTO \"{tableName}\" ({cols}) VALUES ({vals});";
        }

        await using var sqliteCmd = sqliteCon.CreateCommand();
        sqliteCmd.CommandText = sql;
        foreach (var (col, val) in resolved)
            sqliteCmd.Parameters.AddWithValue($"@{col}", val ?? (object)DBNull.Value);

        var affected = await sqliteCmd.ExecuteNonQueryAsync(ct);

        string action;
        // With INSERT OR IGNORE, a duplicate key gives 0 affected rows. With ON CONFLICT DO
        // UPDATE, both an insert and an update give 1, so existingCount is what tells them apart.
        if (affected == 0)
            action = "ignored";
        else if (existingCount > 0)
            action = "updated";
        else
            action = "inserted";

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { db_path = action, upsert_rows = affected, table = tableName });
    }

    private static string? ResolveValue(string sourcePath, object? input)
    {
        if (sourcePath == "_timestamp")   return DateTimeOffset.UtcNow.ToString("O");
        // A null input becomes DBNull, while every other input is stored as JSON text.
        if (sourcePath == "__input_json__")
            return input is null ? null : JsonSerializer.Serialize(input);
        var val = ResolveDotPath(input, sourcePath);
        // String JSON values are stored without their quotes. Numbers, objects and arrays are
        // stored as their raw JSON text, so 3.5 becomes "3.5".
        return val is null ? null : val is string s ? s :
               val is JsonElement j ? (j.ValueKind == JsonValueKind.String ? j.GetString() : j.ToString()) :
               val.ToString();
    }

    private static object? ResolveDotPath(object? root, string path)
    {
        // An empty path segment, as in "a..b", never matches a property, so the whole path
        // resolves to null. Arrays cannot be indexed.
        var parts = path.Split('.');
        object? cur = root;
        foreach (var part in parts)
        {
            cur = cur switch
            {
                JsonElement je when je.ValueKind == JsonValueKind.Object &&
                                    je.TryGetProperty(part, out var p) => (object?)p,
                Dictionary<string, object?> dict when dict.TryGetValue(part, out var v) => v,
                _ => null
            };
            if (cur is null) return null;
        }

        return cur;
    }
}
