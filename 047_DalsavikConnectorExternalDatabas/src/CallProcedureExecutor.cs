/*
 * Calls a stored procedure on an external database as a workflow step. Provider, connection
 * string, procedure name, JSON parameters and timeout come from node settings, and upstream input
 * fills the name and parameters when the settings leave them unset. Simulation mode returns a
 * fixed dry-run result. Otherwise the name is checked, and a connection and command are built
 * through the ExecuteQueryExecutor helpers. The step returns the procedure's scalar result.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ExternalDatabase;

public sealed class CallProcedureExecutor : CapabilityExecutor
{
    public override string ConnectorId => "externalDb";
    public override string CapabilityId => "callProcedure";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        string provider = settings.GetValueOrDefault("dbProvider")?.ToString() ?? "postgresql";
        string connectionString = settings.GetValueOrDefault("connectionString")?.ToString() ?? "";
        string procedureName = settings.GetValueOrDefault("procedureName")?.ToString() ?? "";
        string paramsJson = settings.GetValueOrDefault("parameters")?.ToString() ?? "{}";
        // A missing or non-numeric "commandTimeoutSeconds" falls back to 30 seconds, so "abc"
        // gives 30 and "60" gives 60.
        int timeout = int.TryParse(
            settings.GetValueOrDefault("commandTimeoutSeconds")?.ToString(), out int parsedTimeout) ? parsedTimeout : 30;

        // Resolve procedure name and parameters from upstream input if not configured inline
        var inputObj = ResolveInput(node, ctx);
        if (inputObj is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            // Inline settings win: upstream "procedureName" is used only when the setting is null
            // or empty.
            if (string.IsNullOrEmpty(procedureName) &&
                json.TryGetProperty("procedureName", out var pp)) procedureName = pp.GetString() ?? procedureName;
            // Upstream parameters replace the setting only when it is absent or exactly "{}". A
            // configured "{ }" with a space is kept as is.
            if (paramsJson == "{}" &&
                json.TryGetProperty("parameters", out var pj)) paramsJson = pj.GetRawText();
        }

        // The dry run comes before validation, so a node with no connection string or procedure
        // name still succeeds in simulation.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { result = new { status = "ok", message = "dry-run procedure call" }, rowsAffected = 0, dryRun = true, simulated = true });
        }

        if (string.IsNullOrWhiteSpace(connectionString))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Connection string is required.");

        if (string.IsNullOrWhiteSpace(procedureName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Procedure name is required.");

        // Validate procedure name to prevent injection via the name itself
        if (!System.Text.RegularExpressions.Regex.IsMatch(procedureName, @"^[a-zA-Z_][a-zA-Z0-9_.]*$"))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Procedure name contains invalid characters.");

        // Both the connection and the command are disposed through await using when the block
        // exits, on success or on exception.
        try
        {
            await using var conn = ExecuteQueryExecutor.CreateConnection(provider, connectionString);
            await conn.OpenAsync(ct);
            await using var cmd  = conn.CreateCommand();
            cmd.CommandText      = procedureName;
            // With StoredProcedure, CommandText holds only the validated name, and the values are
            // bound as parameters rather than put into the text.
            cmd.CommandType      = System.Data.CommandType.StoredProcedure;
            cmd.CommandTimeout   = timeout;
            ExecuteQueryExecutor.BindParameters(cmd, paramsJson, provider);
            // ExecuteScalarAsync yields the first column of the first row. A database null
            // (DBNull) becomes null in the output, and rowsAffected is reported as 0 regardless.
            var result = await cmd.ExecuteScalarAsync(ct);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { output = result == DBNull.Value ? null : result, rowsAffected = 0, simulated = false });
        }
        catch (Exception ex)
        {
            // Open, bind and execute errors all end here. The user sees a fixed message, and the
            // exception goes to FailUser at Warning level.
            return FailUser(node, "Unable to call the stored procedure. Check the connection string and procedure name.", ex, LogLevel.Warning, null);
        }
    }
}
