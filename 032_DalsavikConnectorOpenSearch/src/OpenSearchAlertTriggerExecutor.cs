/*
 * Acts as the step-side executor for the OpenSearch alert trigger: it runs no search itself and
 * passes whatever payload reached the node to StepOutcome.Ok, failing the step when none arrived.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Validates the alert trigger connection. Listening is performed by
/// <see cref="OpenSearchAlertTrigger"/>.
/// </summary>
public sealed class OpenSearchAlertTriggerExecutor : CapabilityExecutor
{
    /// <inheritdoc/>
    public override string ConnectorId => "openSearch";

    /// <inheritdoc/>
    public override string CapabilityId => "alertTrigger";

    /// <inheritdoc/>
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // Dry runs return a fixed sample payload before any input is read, so they work without a
        // trigger having fired.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return Task.FromResult(OpenSearchExecutorHelpers.DryRun(node, new
            {
                count = 0,
                thresholdExceeded = false,
                wouldFire = true
            }));
        }

        var payload = ResolveInput(node, ctx);
        // No payload means the node ran without trigger data, so the step is reported as a failure
        // rather than an empty success.
        if (payload is null)
        {
            return Task.FromResult(OpenSearchExecutorHelpers.Fail(node, "Trigger payload is missing."));
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
