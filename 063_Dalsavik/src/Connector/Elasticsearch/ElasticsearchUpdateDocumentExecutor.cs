/*
 * Runs the updateDocument capability: it updates one document by index and id with a document body
 * taken from step input or node settings. It can optionally upsert, and it returns the server's
 * result string. Dry-run mode returns a fixed "updated" result.
 */
using System.Text.Json;
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchUpdateDocumentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "updateDocument";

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
                var input = ResolveInput(node, ctx);
                // A document property in step input wins over the document setting. With neither,
                // the step fails with "document JSON is required."
                var document = ElasticsearchExecutorHelpers.ParseJsonFromInput(
                    input,
                    "document",
                    node.Settings.GetValueOrDefault("document")?.ToString());

                var result = await client.UpdateDocumentAsync(new UpdateDocumentRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Id = ElasticsearchExecutorHelpers.Require(node, "id"),
                    Document = document,
                    Upsert = bool.TryParse(
                        ElasticsearchExecutorHelpers.Get(node, device, "upsert"),
                        out var upsert)
                        && upsert
                }, ct).ConfigureAwait(false);

                return new { result = result.Result };
            },
            new { result = "updated", dryRun = true },
            ct);
    }
}
