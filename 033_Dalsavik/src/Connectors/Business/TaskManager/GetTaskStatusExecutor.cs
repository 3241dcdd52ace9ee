/*
 * Runs the getTaskStatus capability. It settles on a task ID, returns a canned task in simulation
 * mode, and otherwise loads the task from the shared TaskStore and returns it unchanged as the
 * step result. A missing ID, an unknown task and an exception from the store each end as a failed
 * outcome instead of a thrown exception.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Business.TaskManager;

/// <summary>
/// Retrieves a task's current status and details.
/// </summary>
public sealed class GetTaskStatusExecutor : CapabilityExecutor
{
    public override string ConnectorId => "taskManager";
    public override string CapabilityId => "getTaskStatus";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // The node setting wins; a missing setting becomes an empty string so the input fallback
        // below can run.
        var taskId = settings.GetValueOrDefault("taskId")?.ToString() ?? "";

        var input = ResolveInput(node, ctx);
        if (input is JsonElement je)
        {
            // Consulted only when the setting is null or empty. A setting of a few spaces skips
            // this fallback and is then rejected by the whitespace check, even if the input holds
            // a valid ID; a JSON null taskId leaves the empty value in place.
            if (je.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(taskId))
            {
                if (je.TryGetProperty("taskId", out var id)) taskId = id.GetString() ?? taskId;
            }
        }

        // Simulation returns before the ID check, so it succeeds even with no ID; its dates are
        // relative to now, in round-trip ISO 8601 form.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                taskId,
                title = "Sample Task",
                assignee = "user@company.example",
                status = "in-progress",
                priority = "high",
                dueDate = DateTime.UtcNow.AddDays(3).ToString("o"),
                description = "This is a sample task.",
                createdAt = DateTime.UtcNow.AddDays(-2).ToString("o"),
                updatedAt = DateTime.UtcNow.ToString("o"),
                ok = true,
                simulated = true
            });
        }

        if (string.IsNullOrWhiteSpace(taskId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Task ID is required.");

        try
        {
            var task = await TaskStore.Instance.GetTaskAsync(taskId);
            if (task == null)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Task not found: {taskId}");

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, task);
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to get the task status. Check the task ID and try again.", ex);
        }
    }
}
