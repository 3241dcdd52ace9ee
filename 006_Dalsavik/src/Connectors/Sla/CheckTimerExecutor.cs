/*
 * Compares a supplied deadline with the current UTC time and reports the minutes remaining along
 * with a running, breached or escalated status.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connectors.Sla;

public sealed class CheckTimerExecutor : CapabilityExecutor
{
    public override string ConnectorId => "sla";
    public override string CapabilityId => "checkTimer";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        string deadlineText = node.Settings.GetValueOrDefault("deadline")?.ToString() ?? "";
        bool autoEscalate = node.Settings.GetValueOrDefault("autoEscalate")?.ToString() != "false";
        if (!DateTime.TryParse(deadlineText, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime deadline))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Deadline must be a valid ISO timestamp.");

        await Task.CompletedTask;
        // RoundtripKind turns a timestamp that carries an offset into local time, so it is moved
        // back to UTC here. Timestamps with no marker are taken as UTC.
        if (deadline.Kind == DateTimeKind.Local)
            deadline = deadline.ToUniversalTime();
        double remainingMinutes = (deadline - DateTime.UtcNow).TotalMinutes;
        // Exactly zero counts as overdue. For example, a deadline 30 minutes past gives -30 and
        // "escalated", or "breached" when autoEscalate is "false".
        string status = remainingMinutes > 0 ? "running" : (autoEscalate ? "escalated" : "breached");
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, status, remainingMinutes = Math.Round(remainingMinutes, 2) });
    }
}
