/*
 * Runs the createIndex capability: reads the index name and the optional mappings and settings
 * JSON from the node, sends one create-index request through the client that
 * ExecuteWithClientAsync supplies, and returns the index name with its acknowledged flag.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

public sealed class OpenSearchCreateIndexExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "createIndex";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        global::Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        return OpenSearchExecutorHelpers.ExecuteWithClientAsync(
            this,
            node,
            device,
            ctx,
            async client =>
            {
                // Mappings and settings are not Required in the definition, so they go through
                // TryParseJsonElement; a missing setting reaches it as a null string via
                // ?.ToString() instead of failing here.
                var result = await client.CreateIndexAsync(new CreateIndexRequest
                {
                    Index = OpenSearchExecutorHelpers.Require(node, "index"),
                    Mappings = OpenSearchExecutorHelpers.TryParseJsonElement(
                        node.Settings.GetValueOrDefault("mappings")?.ToString()),
                    Settings = OpenSearchExecutorHelpers.TryParseJsonElement(
                        node.Settings.GetValueOrDefault("settings")?.ToString()),
                }, ct).ConfigureAwait(false);
                return new { index = result.Index, acknowledged = result.Acknowledged };
            },
            new { index = "dry-index", acknowledged = true, dryRun = true },
            ct);
    }
}
