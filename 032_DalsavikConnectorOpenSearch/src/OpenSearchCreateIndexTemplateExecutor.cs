/*
 * Runs createIndexTemplate: reads the template name and its JSON body from the node, sends one
 * create-template request through the client ExecuteWithClientAsync supplies, and returns the name
 * with its acknowledged flag.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

public sealed class OpenSearchCreateIndexTemplateExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "createIndexTemplate";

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
                // The body is Required in the definition, so it goes through ParseJsonElement,
                // which also receives the setting name "template", unlike the optional JSON
                // handled by the create-index executor.
                var result = await client.CreateIndexTemplateAsync(new CreateIndexTemplateRequest
                {
                    Name = OpenSearchExecutorHelpers.Require(node, "name"),
                    Template = OpenSearchExecutorHelpers.ParseJsonElement(
                        node.Settings.GetValueOrDefault("template")?.ToString(),
                        "template"),
                }, ct).ConfigureAwait(false);
                return new { name = result.Name, acknowledged = result.Acknowledged };
            },
            new { name = "dry-template", acknowledged = true, dryRun = true },
            ct);
    }
}
