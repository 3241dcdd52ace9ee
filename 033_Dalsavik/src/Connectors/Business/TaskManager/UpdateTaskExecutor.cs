/*
 * Changes the status, assignee or priority of a stored task, or appends a comment to it, for one
 * workflow node. Settings are read first, and an empty task id or status is filled from a
 * JSON-object input. A dry run returns a sample result before any checks. A real run requires a
 * task id, passes everything to TaskStore.UpdateTaskAsync, and turns a null result into a
 * not-found failure.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Business.TaskManager;

public sealed class UpdateTaskExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "taskManager";
    public override string CapabilityId => "updateTask";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var taskId     = settings.GetValueOrDefault("taskId")?.ToString()     ?? "";
        var status     = settings.GetValueOrDefault("status")?.ToString()     ?? "";
        var assignee   = settings.GetValueOrDefault("assignee")?.ToString()   ?? "";
        var comment    = settings.GetValueOrDefault("comment")?.ToString()    ?? "";
        var priority   = settings.GetValueOrDefault("priority")?.ToString()   ?? "";

        var input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            // Only taskId and status can come from input; assignee, priority and comment come
            // solely from settings.
            if (string.IsNullOrEmpty(taskId) && je.TryGetProperty("taskId", out var tid)) taskId = tid.GetString() ?? taskId;
            if (string.IsNullOrEmpty(status) && je.TryGetProperty("status", out var s))   status = s.GetString() ?? status;
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // When no status is given, the sample reports "in-progress", and an empty task id is
            // echoed as "".
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { taskId, status = string.IsNullOrEmpty(status) ? "in-progress" : status, updatedAt = DateTime.UtcNow.ToString("o"), dryRun = true, sample = true });
        }

        if (string.IsNullOrWhiteSpace(taskId)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Task ID is required.");

        try
        {
            // Empty strings reach the store as "no change", so a call with only a task id just
            // refreshes UpdatedAt.
            var result = await TaskStore.Instance.UpdateTaskAsync(taskId, status, assignee, priority, comment);
            if (result is null)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Task not found: {taskId}");
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to update the task. Check the task ID and manager settings.", ex);
        }
    }
}
