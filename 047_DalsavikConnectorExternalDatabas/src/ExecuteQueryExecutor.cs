/*
 * Runs a read-only SQL query for a workflow node and returns the rows as column-name-to-value
 * dictionaries, capped at maxRows. Settings take precedence, and the node's input only fills an
 * empty query or absent parameters. A fake run returns one sample row before any validation. A
 * real query must start with SELECT or WITH, contain none of the blocked keywords and no semicolon
 * before a connection is opened. CreateConnection and BindParameters are internal static, so
 * ExecuteCommandExecutor reuses the same provider choice and parameter binding.
 */
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Connector.ExternalDatabase;

/// <summary>
/// Executes a SELECT query against an external database.
/// Supports PostgreSQL, SQL Server, and MySQL with parameterized queries.
/// </summary>
public sealed class ExecuteQueryExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "externalDb";
    public override string CapabilityId => "executeQuery";

    /// <summary>
    /// Matches whole words only, ignoring case: identifiers like updated_at or deleted_flag pass
    /// because the underscore keeps the word going, but the word "update" inside a string literal
    /// fails the query.
    /// </summary>
    private static readonly Regex DisallowedKeywords = new(@"\b(INSERT|UPDATE|DELETE|DROP|CREATE|ALTER|TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var provider = s.GetValueOrDefault("dbProvider")?.ToString() ?? "postgresql";
        var connString = s.GetValueOrDefault("connectionString")?.ToString() ?? "";
        var query = s.GetValueOrDefault("query")?.ToString() ?? "";
        var paramsJson = s.GetValueOrDefault("parameters")?.ToString() ?? "{}";
        // maxRows and the timeout fall back to 1000 and 30 seconds when the setting is missing or
        // not an integer.
        var maxRows = int.TryParse(s.GetValueOrDefault("maxRows")?.ToString(), out var r1) ? r1 : 1000;
        var timeout = int.TryParse(s.GetValueOrDefault("commandTimeoutSeconds")?.ToString(), out var r2) ? r2 : 30;

        var inp = ResolveInput(node, ctx);
        if (inp is JsonElement inpEl && inpEl.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(query) && inpEl.TryGetProperty("query", out var qEl))
                query = qEl.GetString() ?? query;
            if (paramsJson == "{}" && inpEl.TryGetProperty("parameters", out var pEl))
                paramsJson = pEl.GetRawText();
        }

        // The sample uses the same keys as a real result plus dryRun, so downstream steps can read
        // rows, rowCount and columnNames in either mode.
        if (ctx.ExecutionMode == ExecutionMode.FakeRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                rows = new[] { new { id = 1, sample = "dry-run row" } },
                rowCount = 1, columnNames = new[] { "id", "sample" }, ok = true, dryRun = true
            });

        if (string.IsNullOrWhiteSpace(connString))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Connection string is required.");

        if (string.IsNullOrWhiteSpace(query))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "SQL query is required.");

        // Only allow SELECT queries — no mutations
        var trimmedQuery = query.TrimStart();
        // TrimStart removes only leading whitespace, so a query that begins with a comment or an
        // opening parenthesis is rejected here. A WITH query still has to pass the keyword and
        // semicolon checks below.
        if (!trimmedQuery.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) &&
            !trimmedQuery.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Query must start with SELECT or WITH. Only read-only queries are allowed.");

        if (DisallowedKeywords.IsMatch(query))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Query contains disallowed keywords (INSERT/UPDATE/DELETE/DROP/CREATE/ALTER/TRUNCATE).");

        // Any semicolon fails the query, including a single trailing one or one inside a string
        // literal.
        if (query.Contains(';'))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Query must not contain semicolons — multiple statements are not allowed.");

        try
        {
            await using var conn = CreateConnection(provider, connString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText  = query;
            cmd.CommandTimeout = timeout;
            BindParameters(cmd, paramsJson, provider);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var rows = new List<Dictionary<string, object?>>();
            var columnNames = new List<string>();

            for (int i = 0; i < reader.FieldCount; i++)
                columnNames.Add(reader.GetName(i));

            // ReadAsync runs before the count test, so once the cap is reached one more row is
            // fetched and dropped. With maxRows 2, the third read returns true, 2 < 2 is false,
            // and the loop exits. A maxRows of 0 or less returns no rows.
            while (await reader.ReadAsync(ct) && rows.Count < maxRows)
            {
                var row = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                rows, rowCount = rows.Count, columnNames, ok = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to execute the database query. Check the connection string and SQL syntax.", ex);
        }
    }

    /// <summary>
    /// The switch is case-sensitive and matches only the exact option values from the connector
    /// definition. Any other string, such as "MySQL" or an empty value, gets an Npgsql connection.
    /// The connection is returned unopened.
    /// </summary>
    internal static DbConnection CreateConnection(string provider, string connString) =>
        provider switch
        {
            "sqlserver" => new SqlConnection(connString),
            "mysql"      => new MySqlConnection(connString),
            _            => new NpgsqlConnection(connString) // postgresql default
        };

    internal static void BindParameters(DbCommand cmd, string paramsJson, string provider)
    {
        // Nothing is bound for blank JSON or for the "{}" default the callers substitute when no
        // parameters were given.
        if (string.IsNullOrWhiteSpace(paramsJson) || paramsJson == "{}") return;

        // Only MySQL names get an "@" prefix; for SQL Server and PostgreSQL, {"orderId": 42} binds
        // a parameter named orderId.
        var prefix = provider == "mysql" ? "@" : "";
        try
        {
            using var doc = JsonDocument.Parse(paramsJson);
            // A root that is not a JSON object makes EnumerateObject throw
            // InvalidOperationException, which the JsonException catch below does not handle, so
            // the caller's general catch receives it.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var p = cmd.CreateParameter();
                p.ParameterName = $"{prefix}{prop.Name}";
                // 42 becomes a long, while 4.5 or 1e40 becomes a double because neither fits
                // Int64. JSON null becomes DBNull.Value, and nested objects or arrays are bound as
                // their raw JSON text.
                p.Value = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object)l : prop.Value.GetDouble(),
                    JsonValueKind.True   => true,
                    JsonValueKind.False  => false,
                    JsonValueKind.Null   => DBNull.Value,
                    _                    => prop.Value.GetRawText()
                };
                cmd.Parameters.Add(p);
            }
        }
        catch (JsonException ex)
        {
            // If the JSON is invalid, the exception is passed on to the caller, so the statement
            // does not run with missing parameters.
            NullLogger.Instance.LogDebug(ex, "[ExternalDatabase] Query params JSON invalid.");
            throw;
        }
    }
}
