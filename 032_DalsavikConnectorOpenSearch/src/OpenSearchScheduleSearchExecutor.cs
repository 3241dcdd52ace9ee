/*
 * Passes the scheduled-search trigger's payload on as the step result and never queries OpenSearch
 * here. Dry runs return a placeholder with an empty query and document list, a missing payload
 * fails the step, and anything else becomes a successful outcome.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Validates the scheduled-search trigger connection. Listening is performed by
/// <see cref="OpenSearchScheduleSearchTrigger"/>.
/// </summary>
public sealed class OpenSearchScheduleSearchExecutor : CapabilityExecutor
{
    /// <inheritdoc/>
    public override string ConnectorId => "openSearch";

    /// <inheritdoc/>
    public override string CapabilityId => "scheduleSearch";

    /// <inheritdoc/>
    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // wouldFire is true in this sample, whereas the listening trigger only emits an event
            // when a search returns at least one document.
            return Task.FromResult(OpenSearchExecutorHelpers.DryRun(node, new
            {
                triggeredAt = DateTimeOffset.UtcNow,
                query = new { },
                documents = Array.Empty<object>(),
                wouldFire = true
            }));
        }

        var payload = ResolveInput(node, ctx);
        // This check comes before Ok so that a node reached without trigger data is reported
        // rather than passed on as null.
        if (payload is null)
        {
            return Task.FromResult(OpenSearchExecutorHelpers.Fail(node, "Trigger payload is missing."));
        }

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
