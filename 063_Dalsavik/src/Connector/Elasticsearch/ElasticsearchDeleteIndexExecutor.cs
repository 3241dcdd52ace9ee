/*
 * Runs the deleteIndex capability through the shared helper. It removes the named index and
 * returns its name with the acknowledgement flag, or a placeholder payload in dry-run mode.
 */
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchDeleteIndexExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "deleteIndex";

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
                // The index name is trimmed and must be non-blank. A missing index reported by the
                // client is turned into the "index was not found" user message by the helper.
                var result = await client.DeleteIndexAsync(new DeleteIndexRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index")
                }, ct).ConfigureAwait(false);

                return new { index = result.Index, acknowledged = result.Acknowledged };
            },
            new { index = "dry-index", acknowledged = true, dryRun = true },
            ct);
    }
}
