/*
 * Waits a configured number of milliseconds, then passes on either the resolved input or a small
 * record of the delay. Simulation returns at once without waiting.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class DelayExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "delay";

    public override async Task<Dalsavik.Core.Connectors.StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // A missing or unparsable delay falls back to 1000 ms; a parsed value is used as it is.
        var delayMs = int.TryParse(node.Settings.GetValueOrDefault("delayMs")?.ToString(), out var ms) ? ms : 1000;
        // Pass-through stays on unless the setting is exactly "false".
        var passThrough = node.Settings.GetValueOrDefault("passThrough")?.ToString() != "false";

        // Resolve input before the if so it's accessible in both paths
        var input = ResolveInput(node, ctx);

        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Simulation)
            return Dalsavik.Core.Connectors.StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                passThrough ? input : (object)new { delayMs, simulated = true });

        // Cancelling the token ends the wait with an exception instead of an outcome.
        await Task.Delay(delayMs, ct);
        return Dalsavik.Core.Connectors.StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            passThrough ? input : (object)new { delayMs });
    }
}
