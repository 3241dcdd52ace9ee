/*
 * Checks that an escalation target is set and returns it, with the reason, as a step output marked
 * "escalated". Nothing is sent or stored here, so the result only matters to nodes wired after it.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.Sla;

public sealed class EscalateTimerExecutor : CapabilityExecutor
{
    public override string ConnectorId => "sla";
    public override string CapabilityId => "escalateTimer";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        string escalateTo = node.Settings.GetValueOrDefault("escalateTo")?.ToString() ?? "";
        string reason = node.Settings.GetValueOrDefault("reason")?.ToString() ?? "";
        // A blank or whitespace-only target fails the step, while an unset reason passes through
        // as an empty string.
        if (string.IsNullOrWhiteSpace(escalateTo))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Escalate To is required.");

        // Handoff only — the connected notification/ticketing node actually sends it.
        await Task.CompletedTask;
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, status = "escalated", escalateTo, reason });
    }
}
