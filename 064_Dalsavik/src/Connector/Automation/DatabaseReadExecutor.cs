using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Executes a read-only SQLite SELECT query against a named .db file and returns results
/// in one of three modes: firstRow (default), rows, or scalar.
///
/// databaseRead settings:
///   dbPath          = path of the SQLite database file
///   queryTemplate   = SELECT statement; supports {{param}} and {{context.variable}} placeholders
///   outputMode      = "firstRow" | "rows" | "scalar"  (default: firstRow)
///   limit           = maximum rows to return          (default: 100, min 1, max 1000)
/// </summary>
public sealed class DatabaseReadExecutor : CapabilityExecutor
{
    /// <summary>
    /// Matches {{name}} tokens whose name holds word characters, dots and hyphens. Group 1 is the
    /// path without braces.
    /// </summary>
    private static readonly Regex FieldParamPlaceholder =
        new(@"\{\{([\w.\-]+)\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Whole-word match on any keyword anywhere in the template, including inside string literals
    /// or column names. A column called "created_at" passes because the underscore is a word
    /// character, but a bare word "update" is rejected.
    /// </summary>
    private static readonly Regex DmlPattern =
        new(@"\b(INSERT|UPDATE|DELETE|DROP|CREATE|ALTER|ATTACH|DETACH|PRAGMA)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public override string ConnectorId => "automation";
    public override string CapabilityId => "databaseRead";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = node.Settings;

        // Resolve db path directly from settings.
        string dbPath = settings.GetValueOrDefault("dbPath")?.ToString() ?? string.Empty;

        string queryTemplate = settings.GetValueOrDefault("queryTemplate")?.ToString() ?? string.Empty;
        string outputMode = settings.GetValueOrDefault("outputMode")?.ToString() ?? "firstRow";

        string limitRaw = settings.GetValueOrDefault("limit")?.ToString() ?? "100";
        // A non-numeric, zero or negative limit falls back to 100, and anything above 1000 is
        // capped. For example, "5000" gives 1000 and "-3" gives 100.
        int limit = int.TryParse(limitRaw, out int parsedLimit) && parsedLimit > 0
            ? Math.Min(parsedLimit, 1000)
            : 100;

        if (string.IsNullOrWhiteSpace(dbPath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseRead: 'dbPath' is required.");

        if (string.IsNullOrWhiteSpace(queryTemplate))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseRead: 'queryTemplate' is required.");

        // ── SQL safety checks ─────────────────────────────────────────────────
        // Must be a SELECT or WITH (CTEs are read-only)
        string trimmedQuery = queryTemplate.TrimStart();
        // Checked on the template before substitution. Placeholders become bound parameters, so
        // their values cannot change the statement's shape.
        bool isSelect = trimmedQuery.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);
        bool isWith = trimmedQuery.StartsWith("WITH", StringComparison.OrdinalIgnoreCase);
        if (!isSelect && !isWith)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseRead: query must start with SELECT or WITH (CTEs). Only read-only queries are allowed.");

        // Block multiple statements
        if (queryTemplate.Contains(';'))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseRead: query must not contain semicolons — multiple statements are not allowed.");

        // Block DML keywords as a second line of defence
        if (DmlPattern.IsMatch(queryTemplate))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "databaseRead: query contains a disallowed keyword (INSERT/UPDATE/DELETE/DROP/CREATE/ALTER/ATTACH/DETACH/PRAGMA).");

        // ── Resolve {{param}} and {{context.variable}} placeholders ──────────
        object? input = ResolveInput(node, ctx);

        // Resolve {{context.*}} global variables per placeholder so they are bound as parameter values
        MatchCollection placeholderMatches = FieldParamPlaceholder.Matches(queryTemplate);
        // One entry per placeholder occurrence, in match order. A repeated token gets its own slot
        // and its own parameter.
        var globalValues = new string?[placeholderMatches.Count];
        for (int i = 0; i < placeholderMatches.Count; i++)
        {
            string token = placeholderMatches[i].Value;
            string? resolvedToken = await ResolveSettingWithGlobalVariablesAsync(token, null, ctx, ct);
            // A result equal to the token means no variable matched, so the slot stays null and
            // the value falls back to the input path.
            globalValues[i] = resolvedToken is not null && resolvedToken != token ? resolvedToken : null;
        }

        // Build a list of named parameter values extracted from input/context
        var paramValues = new Dictionary<string, string?>();
        int paramIndex = 0;
        // Regex.Replace calls this evaluator in the same left-to-right order as Matches above.
        // That is why index i here lines up with globalValues[i].
        string resolvedQuery = FieldParamPlaceholder.Replace(queryTemplate, match =>
        {
            string fieldPath = match.Groups[1].Value;
            int index = paramIndex++;
            string paramName = $"@p{index}";
            // A resolved variable takes precedence over the input field path. A null from both
            // binds as DBNull.
            paramValues[paramName] = index < globalValues.Length && globalValues[index] is not null
                ? globalValues[index]
                : ResolveStringValue(fieldPath, input);
            return paramName;
        });

        // ── Dry-run: return an empty result without executing ─────────────────
        if (ctx.ExecutionMode == ExecutionMode.DryCompile)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                Rows = Array.Empty<object>(),
                RowCount = 0,
                FirstRow = (object?)null,
                Found = false,
                DryRun = true
            });

        // ── Execute ───────────────────────────────────────────────────────────
        string connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString();

        // A read-only connection is a further guard on top of the text checks above.
        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(ct);

        await using var command = connection.CreateCommand();
        command.CommandText = resolvedQuery;

        foreach (var (name, value) in paramValues)
            command.Parameters.AddWithValue(name, (object?)value ?? DBNull.Value);

        // Read rows up to the limit
        var rows = new List<Dictionary<string, object?>>();

        await using var reader = await command.ExecuteReaderAsync(ct);
        // Read is called before the limit is tested, so one extra row is fetched and discarded
        // once the limit is reached. Order matters only for that cost; the count never exceeds the
        // limit.
        while (await reader.ReadAsync(ct) && rows.Count < limit)
        {
            var row = new Dictionary<string, object?>(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }

        // ── Build output based on outputMode ──────────────────────────────────
        var firstRow = rows.Count > 0 ? rows[0] : null;
        bool found = rows.Count > 0;
        int rowCount = rows.Count;

        // Any unknown outputMode falls to the firstRow shape rather than failing.
        object outputData = outputMode switch
        {
            "scalar" => (object)new
            {
                // Takes the first column of the first row, relying on the column order the
                // dictionary was filled in. This is null both when there are no rows and when the
                // value is NULL, so Found tells the two apart.
                Value = firstRow?.Values.FirstOrDefault(),
                Found = found,
                RowCount = rowCount
            },
            "rows" => new
            {
                Rows = rows.ToArray(),
                RowCount = rowCount,
                FirstRow = firstRow,
                Found = found
            },
            _ => new  // "firstRow" is the default
            {
                FirstRow = firstRow,
                Found = found,
                RowCount = rowCount,
                Rows = rows.ToArray()
            }
        };

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, outputData);
    }

    /// <summary>
    /// Resolves a dot-notation field path against the step input and returns
    /// its string representation for use as a SQLite parameter value.
    /// </summary>
    private static string? ResolveStringValue(string fieldPath, object? input)
    {
        object? resolved = ResolveDotPath(input, fieldPath);
        return resolved switch
        {
            null => null,
            string s => s,
            JsonElement je => je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString(),
            _ => resolved.ToString()
        };
    }

    /// <summary>
    /// Traverses an object using dot-notation path segments.
    /// Handles both Dictionary&lt;string,object?&gt; and JsonElement inputs.
    /// </summary>
    private static object? ResolveDotPath(object? root, string path)
    {
        var segments = path.Split('.');
        object? current = root;

        foreach (var segment in segments)
        {
            // Only Dictionary<string, object?> and JsonElement are traversed. Any other type,
            // including a JSON string that has not been parsed, resolves to null.
            current = current switch
            {
                Dictionary<string, object?> dict => dict.TryGetValue(segment, out var val) ? val : null,
                JsonElement el => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(segment, out var prop) ? prop : null,
                _ => null
            };

            if (current is null)
                return null;
        }

        return current;
    }
}
