/*
 * Lists stored tasks for a workflow node, filtered by status, assignee and category and capped by
 * a maximum count. Filters come from settings, and an empty status or assignee filter is filled
 * from a JSON-object input. A dry run returns two fixed sample tasks and ignores the filters.
 * Otherwise the query goes to TaskStore, and any exception becomes a FailUser result.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Business.TaskManager;

public sealed class ListTasksExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "taskManager";
    public override string CapabilityId => "listTasks";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var filterStatus   = settings.GetValueOrDefault("filterStatus")?.ToString()   ?? "";
        var filterAssignee = settings.GetValueOrDefault("filterAssignee")?.ToString() ?? "";
        var filterCategory = settings.GetValueOrDefault("filterCategory")?.ToString() ?? "";
        // A missing or non-numeric value such as "abc" gives 50; zero or a negative number passes
        // through unchanged to SQLite's LIMIT, where 0 returns no rows and a negative value
        // removes the cap.
        var maxResults     = int.TryParse(settings.GetValueOrDefault("maxResults")?.ToString(), out var m) ? m : 50;

        var input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            // The input keys are "status" and "assignee", not the setting names, and the category
            // filter is never taken from input.
            if (string.IsNullOrEmpty(filterStatus) && je.TryGetProperty("status", out var s))   filterStatus   = s.GetString() ?? filterStatus;
            if (string.IsNullOrEmpty(filterAssignee) && je.TryGetProperty("assignee", out var a)) filterAssignee = a.GetString() ?? filterAssignee;
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // The sample due dates are computed relative to now, one and three days ahead.
            var sampleTasks = new[]
            {
                new { taskId = "task-001", title = "Review report", assignee = "assignee1@tasks.example", status = "open",        priority = "high",   dueDate = DateTime.UtcNow.AddDays(1).ToString("o") },
                new { taskId = "task-002", title = "Update docs",   assignee = "assignee2@tasks.example", status = "in-progress", priority = "medium", dueDate = DateTime.UtcNow.AddDays(3).ToString("o") },
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { tasks = sampleTasks, count = sampleTasks.Length, dryRun = true, sample = true });
        }

        try
        {
            var tasks = await TaskStore.Instance.ListTasksAsync(filterStatus, filterAssignee, filterCategory, maxResults);
            // count is the number of rows returned after the limit, not the total number of
            // matching tasks.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { tasks, count = tasks.Count, persisted = true });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to list tasks. Check the task manager connection and filters.", ex);
        }
    }
}
