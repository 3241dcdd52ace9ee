/*
 * Creates a task in the shared SQLite-backed TaskStore for one workflow node. Node settings are
 * read first, and any title, assignee, description or due date they leave empty is filled from a
 * JSON-object input. A dry run returns a sample task without validating or storing anything.
 * Otherwise the title and assignee must be non-blank before a random id is generated and the row
 * is inserted, and any store exception becomes a user-facing failure through FailUser.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connectors.Business.TaskManager;

public sealed class CreateTaskExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "taskManager";
    public override string CapabilityId => "createTask";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // Missing or null settings become empty strings, except priority, which falls back to
        // "medium" and is passed to the store unchecked.
        var title       = settings.GetValueOrDefault("title")?.ToString()       ?? "";
        var description = settings.GetValueOrDefault("description")?.ToString() ?? "";
        var assignee    = settings.GetValueOrDefault("assignee")?.ToString()    ?? "";
        var priority    = settings.GetValueOrDefault("priority")?.ToString()    ?? "medium";
        var dueDate     = settings.GetValueOrDefault("dueDate")?.ToString()     ?? "";
        var category    = settings.GetValueOrDefault("category")?.ToString()    ?? "";
        var tags        = settings.GetValueOrDefault("tags")?.ToString()        ?? "";

        var input = ResolveInput(node, ctx);
        // Input only fills fields the settings left empty, so settings take precedence; category,
        // tags and priority are never read from input.
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(title) && je.TryGetProperty("title", out var t))    title    = t.GetString() ?? title;
            if (string.IsNullOrEmpty(assignee) && je.TryGetProperty("assignee", out var a)) assignee = a.GetString() ?? assignee;
            if (string.IsNullOrEmpty(description) && je.TryGetProperty("description", out var d)) description = d.GetString() ?? description;
            if (string.IsNullOrEmpty(dueDate) && je.TryGetProperty("dueDate", out var dd)) dueDate = dd.GetString() ?? dueDate;
        }

        // The dry run returns before the required-field checks, so it succeeds even with an empty
        // title or assignee.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { taskId = "task-dry-run-001", title, assignee, status = "open", priority, dueDate, createdAt = DateTime.UtcNow.ToString("o"), dryRun = true, sample = true });
        }

        // A whitespace-only setting counts as non-empty for the input merge above, so it is
        // neither replaced by input nor accepted here.
        if (string.IsNullOrWhiteSpace(title))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Task title is required.");
        if (string.IsNullOrWhiteSpace(assignee))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Assignee is required. Specify who should work on this task.");

        try
        {
            // The id is "task-" followed by 16 lowercase hex digits, and the same timestamp is
            // stored as both CreatedAt and UpdatedAt.
            var taskId = "task-" + GenerateShortId();
            var createdAt = DateTime.UtcNow.ToString("o");
            await TaskStore.Instance.CreateTaskAsync(taskId, title, description, assignee, priority, dueDate, category, tags, createdAt);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { taskId, title, assignee, status = "open", priority, dueDate, createdAt, persisted = true });
        }
        catch (Exception ex)
        {
            // Any store exception lands here, including a primary-key clash on TaskId, and is
            // reported with the same generic message.
            return FailUser(node, "Unable to create the task. Check the task manager settings and required fields.", ex);
        }
    }

    private static string GenerateShortId()
    {
        // Eight random bytes become 16 hex characters, which gives 2^64 possible ids per prefix.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(8);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
