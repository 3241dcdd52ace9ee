/*
 * Produces the step output for the file-changed trigger node by passing the stored trigger payload
 * through unchanged.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.FileSystem;

// Trigger executor: re-emits the trigger payload as the step output.
public sealed class FileChangedTriggerExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "trigger";
    public override string CapabilityId => "fileChanged";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct)
    {
        // When the context carries no trigger payload, a small object with the current UTC time
        // and a source tag takes its place.
        var payload = ctx.TriggerPayload ?? new { timestamp = DateTime.UtcNow, source = "fileChanged" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
