/*
 * Runs the deleteDocument capability through the shared helper, which handles dry-run mode, client
 * creation and error mapping. It deletes one document by index and id and returns the server's
 * result string.
 */
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchDeleteDocumentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "deleteDocument";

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
                // Index and id come only from the node's own settings, not from device
                // configuration or step input. A blank value throws before any request is made.
                var result = await client.DeleteDocumentAsync(new DeleteDocumentRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Id = ElasticsearchExecutorHelpers.Require(node, "id")
                }, ct).ConfigureAwait(false);

                return new { result = result.Result };
            },
            new { result = "deleted", dryRun = true },
            ct);
    }
}
