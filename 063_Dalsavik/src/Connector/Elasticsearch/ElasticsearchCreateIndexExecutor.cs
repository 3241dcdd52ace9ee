/*
 * Runs the createIndex capability through the shared helper, which returns a fixed placeholder in
 * dry-run mode and otherwise builds a client from merged device and node settings. The live path
 * sends the index name with optional mappings and settings JSON and returns the index name and the
 * server's acknowledgement.
 */
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

public sealed class ElasticsearchCreateIndexExecutor : CapabilityExecutor
{
    public override string ConnectorId => "elastic";
    public override string CapabilityId => "createIndex";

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
                // The index must be non-blank. Blank mappings or settings are sent as null, but
                // non-blank malformed JSON throws JsonException, which becomes a user-facing
                // failure.
                var result = await client.CreateIndexAsync(new CreateIndexRequest
                {
                    Index = ElasticsearchExecutorHelpers.Require(node, "index"),
                    Mappings = ElasticsearchExecutorHelpers.TryParseJsonElement(
                        node.Settings.GetValueOrDefault("mappings")?.ToString()),
                    Settings = ElasticsearchExecutorHelpers.TryParseJsonElement(
                        node.Settings.GetValueOrDefault("settings")?.ToString())
                }, ct).ConfigureAwait(false);

                return new { index = result.Index, acknowledged = result.Acknowledged };
            },
            new { index = "dry-index", acknowledged = true, dryRun = true },
            ct);
    }
}
