/*
 * Runs deleteIndexTemplate: requires a template name from the node, sends one delete-template
 * request through the client ExecuteWithClientAsync supplies, and returns the name with its
 * acknowledged flag.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

public sealed class OpenSearchDeleteIndexTemplateExecutor : CapabilityExecutor
{
    public override string ConnectorId => "openSearch";
    public override string CapabilityId => "deleteIndexTemplate";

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
                // Only the name is sent, matching the single Required setting; the placeholder
                // after the delegate repeats the name and acknowledged keys and adds dryRun true.
                var result = await client.DeleteIndexTemplateAsync(new DeleteIndexTemplateRequest
                {
                    Name = OpenSearchExecutorHelpers.Require(node, "name"),
                }, ct).ConfigureAwait(false);
                return new { name = result.Name, acknowledged = result.Acknowledged };
            },
            new { name = "dry-template", acknowledged = true, dryRun = true },
            ct);
    }
}
