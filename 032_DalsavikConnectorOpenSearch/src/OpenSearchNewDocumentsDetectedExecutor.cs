/*
 * Hands the payload delivered by the new-documents trigger to the workflow as a successful step
 * outcome without contacting OpenSearch. A missing payload fails the step, and dry runs get a
 * canned sample instead.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Validates the new-documents trigger connection. Listening is performed by
/// <see cref="OpenSearchNewDocumentsDetectedTrigger"/>.
/// </summary>
public sealed class OpenSearchNewDocumentsDetectedExecutor : CapabilityExecutor
{
    /// <inheritdoc/>
    public override string ConnectorId => "openSearch";

    /// <inheritdoc/>
    public override string CapabilityId => "newDocumentsDetected";

    /// <inheritdoc/>
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // The sample carries the current UTC time and an empty document object, so a dry run
            // shows the payload shape without real data.
            return Task.FromResult(OpenSearchExecutorHelpers.DryRun(node, new
            {
                triggeredAt = DateTimeOffset.UtcNow,
                document = new { },
                newDocuments = true
            }));
        }

        var payload = ResolveInput(node, ctx);
        // A null input is the only failure path here, and any non-null payload goes straight to
        // StepOutcome.Ok.
        if (payload is null)
        {
            return Task.FromResult(OpenSearchExecutorHelpers.Fail(node, "Trigger payload is missing."));
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
