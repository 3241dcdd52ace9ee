/*
 * Runs the healthCheck capability through the shared helper. It reads cluster health and returns
 * the cluster name, status, node count and shard counts as the step result; in dry-run mode it
 * reports a fixed green single-node cluster instead.
 */
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchHealthCheckExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "healthCheck";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        return ElasticsearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                var result = await client.GetClusterHealthAsync(ct).ConfigureAwait(false);

                // The live result carries active and unassigned shard counts. The dry-run payload
                // has only cluster name, status, node count and the dryRun flag.
                return new
                {
                    clusterName = result.ClusterName,
                    status = result.Status,
                    numberOfNodes = result.NumberOfNodes,
                    activeShards = result.ActiveShards,
                    unassignedShards = result.UnassignedShards
                };
            },
            new { clusterName = "dry", status = "green", numberOfNodes = 1, dryRun = true },
            ct);
    }
}
