/*
 * Runs one data-changing SQL statement for a workflow node and reports how many rows it touched.
 * Settings are read first, and the node's resolved input fills in the command and parameters only
 * where the settings leave them unset. A fake run returns a canned result before any validation. A
 * real run needs a connection string and a command and must pass a DDL keyword check. It then uses
 * ExecuteQueryExecutor's CreateConnection and BindParameters, so both capabilities pick providers
 * and bind parameters the same way.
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

namespace Dalsavik.Connector.ExternalDatabase;

/// <summary>
/// Executes an INSERT, UPDATE, or DELETE statement against an external database.
/// Uses parameterized queries to prevent SQL injection. Returns affected row count.
/// </summary>
public sealed class ExecuteCommandExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "externalDb";
    public override string CapabilityId => "executeCommand";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var provider = s.GetValueOrDefault("dbProvider")?.ToString() ?? "postgresql";
        var connString = s.GetValueOrDefault("connectionString")?.ToString() ?? "";
        var command = s.GetValueOrDefault("command")?.ToString() ?? "";
        var paramsJson = s.GetValueOrDefault("parameters")?.ToString() ?? "{}";
        // A missing or non-integer value such as "abc" falls back to 30 seconds.
        var timeout = int.TryParse(s.GetValueOrDefault("commandTimeoutSeconds")?.ToString(), out var r) ? r : 30;

        var inp = ResolveInput(node, ctx);
        if (inp is JsonElement inpEl && inpEl.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(command) && inpEl.TryGetProperty("command", out var cEl))
                command = cEl.GetString() ?? command;
            // An absent setting yields exactly "{}", so input parameters apply only then; an
            // explicit setting, even an empty string, takes precedence.
            if (paramsJson == "{}" && inpEl.TryGetProperty("parameters", out var pEl))
                paramsJson = pEl.GetRawText();
        }

        // This runs before the required-field checks, so a dry run succeeds even with a blank
        // connection string and command.
        if (ctx.ExecutionMode == ExecutionMode.FakeRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { affectedRows = 1, ok = true, dryRun = true });

        if (string.IsNullOrWhiteSpace(connString))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Connection string is required.");

        if (string.IsNullOrWhiteSpace(command))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "SQL command is required.");

        // Block DDL statements
        if (Regex.IsMatch(command, @"\b(DROP|TRUNCATE|ALTER|CREATE|GRANT|REVOKE)\b", RegexOptions.IgnoreCase))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Command contains disallowed DDL keywords (DROP/TRUNCATE/ALTER/CREATE/GRANT/REVOKE). Use only INSERT/UPDATE/DELETE.");

        // The DDL check above matches whole words case-insensitively: created_at passes because
        // the underscore continues the word, but the word "drop" inside a string value rejects the
        // command.
        try
        {
            await using var conn = ExecuteQueryExecutor.CreateConnection(provider, connString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText    = command;
            cmd.CommandTimeout = timeout;
            ExecuteQueryExecutor.BindParameters(cmd, paramsJson, provider);

            var affectedRows = await cmd.ExecuteNonQueryAsync(ct);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                affectedRows, ok = true
            });
        }
        catch (Exception ex)
        {
            // Errors from connecting, from binding (including the JsonException BindParameters
            // rethrows) and from executing all reach FailUser with this one message.
            return FailUser(node, "Unable to execute the database command. Check the connection string and SQL syntax.", ex);
        }
    }
}
