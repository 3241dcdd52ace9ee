/*
 * Checks whether an external database connection can be opened, and reports the server version and
 * connect time. Simulation mode returns fixed sample values without touching a database. A real
 * run opens a connection with the same factory used for queries. A connection failure is reported
 * as data in an Ok step, not as a failed step.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ExternalDatabase;

public sealed class TestConnectionExecutor : CapabilityExecutor
{
    public override string ConnectorId => "externalDb";
    public override string CapabilityId => "testConnection";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        string provider = settings.GetValueOrDefault("dbProvider")?.ToString() ?? "postgresql";
        string connectionString = settings.GetValueOrDefault("connectionString")?.ToString() ?? "";
        int.TryParse(
            settings.GetValueOrDefault("commandTimeoutSeconds")?.ToString(), out _);

        // The dry run returns before the connection string check, so an unconfigured node still
        // succeeds in simulation.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { success = true, connected = true, ok = true, serverVersion = "15.4 (dry-run)", latencyMs = 12, dryRun = true, simulated = true });
        }

        // A missing connection string is a configuration error and fails the step. A connection
        // that cannot be opened is handled differently, further down.
        if (string.IsNullOrWhiteSpace(connectionString))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Connection string is required.");

        try
        {
            // The timing covers only creating and opening the connection, so latencyMs measures
            // connect time and no query.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The provider defaults to "postgresql" when the setting is absent. The factory shared
            // with ExecuteQueryExecutor chooses the connection type.
            await using var conn = ExecuteQueryExecutor.CreateConnection(provider, connectionString);
            await conn.OpenAsync(ct);
            sw.Stop();
            // ServerVersion is read after OpenAsync, while the connection is still open inside the
            // using scope.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                success        = true,
                connected      = true,
                ok             = true,
                serverVersion  = conn.ServerVersion,
                latencyMs      = sw.ElapsedMilliseconds,
                simulated      = false
            });
        }
        catch (Exception ex)
        {
            // A failed connection still produces an Ok step, with success and connected false, ok
            // true (the test completed) and a fixed message. The exception detail goes only to the
            // log, not into the step output.
            Logger.LogWarning(ex, "[externalDb.testConnection] Connection test failed for node '{NodeId}'.", node.NodeId);
            // Here latencyMs is 0, not the time spent before the failure.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                success       = false,
                connected     = false,
                ok            = true,
                serverVersion = (string?)null,
                latencyMs     = 0,
                simulated     = false,
                error         = "Unable to connect to the database. Check the connection string and network access."
            });
        }
    }
}
