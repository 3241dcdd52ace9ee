/*
 * Turns a positive number of minutes into a UTC start time and deadline. It returns them with the
 * entity and escalation target as a "running" timer record for later nodes to use.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.Sla;

public sealed class StartTimerExecutor : CapabilityExecutor
{
    public override string ConnectorId => "sla";
    public override string CapabilityId => "startTimer";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        string entityId = node.Settings.GetValueOrDefault("entityId")?.ToString() ?? "";
        string escalateTo = node.Settings.GetValueOrDefault("escalateTo")?.ToString() ?? "";
        // Invariant culture makes "1.5" mean ninety seconds on any server locale. An unset setting
        // gives null, which TryParse rejects.
        if (!double.TryParse(node.Settings.GetValueOrDefault("durationMinutes")?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double durationMinutes) || durationMinutes <= 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Duration (minutes) must be a positive number.");

        // Pure computation — no storage. The deadline is carried in this node's output
        // so downstream nodes (conditions/variables/notifications) can act on it.
        await Task.CompletedTask;
        DateTime startedAt = DateTime.UtcNow;
        // For example, a start of 10:00:00Z plus 90 minutes gives 11:30:00Z. The "O" format keeps
        // the trailing Z, so checkTimer parses it back as UTC.
        DateTime deadline = startedAt.AddMinutes(durationMinutes);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, entityId, startedAt = startedAt.ToString("O"), deadline = deadline.ToString("O"), escalateTo, status = "running" });
    }
}
