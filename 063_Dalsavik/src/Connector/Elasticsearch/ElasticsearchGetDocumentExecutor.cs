/*
 * Runs the getDocument capability through the shared helper. It fetches one document by index and
 * id and returns the id with the document body, or a placeholder id and empty document in dry-run
 * mode.
 */
using System.Text.Json;
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchGetDocumentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "getDocument";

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
                // Index and id are read from node settings only and trimmed. A document reported
                // missing by the client becomes the "document was not found" user message.
                var result = await client.GetDocumentAsync(new GetDocumentRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Id = ElasticsearchExecutorHelpers.Require(node, "id")
                }, ct).ConfigureAwait(false);

                return new { id = result.Id, document = result.Document };
            },
            new { id = "dry-id", document = new { }, dryRun = true },
            ct);
    }
}
