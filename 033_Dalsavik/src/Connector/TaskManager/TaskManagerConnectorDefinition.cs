/*
 * Declares the taskManager connector as pure metadata: identity and display strings, plus four
 * capabilities (createTask, updateTask, getTaskStatus, listTasks). Each capability lists the
 * settings a node exposes and a schema of the outputs it reports. Nothing here runs a task.
 * GetTaskStatusExecutor carries the same ConnectorId and CapabilityId strings and reads node
 * settings by the Name values declared here. If the taskId Name changed on this side alone, its
 * settings lookup would yield an empty ID and the step would fail unless the input supplied one.
 * The output schemas are static dictionaries shared by every instance and handed out by the
 * Capabilities getter.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.TaskManager;

/// <summary>
/// Connector definition for the Task Manager business connector.
/// Creates, updates, and queries tasks for workflow-driven task tracking.
/// </summary>
public sealed class TaskManagerConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Matches the ConnectorId that GetTaskStatusExecutor returns; both are plain literals, so
    /// changing one means changing the other by hand.
    /// </summary>
    public override string ConnectorId => "taskManager";
    public override string DisplayName => "Task Manager";
    public override string Icon => "📌";
    /// <summary>
    /// Each of the four capabilities repeats this same Color literal, so changing the connector's
    /// color means editing five places.
    /// </summary>
    public override string Color => "#0891b2";
    public override string Description =>
        "Create, assign, track, and manage tasks within business workflows. " +
        "Automate task creation from form submissions, approval decisions, or scheduled triggers. " +
        "Perfect for project management, issue tracking, and work assignment automation.";
    /// <summary>
    /// Set once for the connector as a whole; none of the capability contracts below sets any
    /// cloud-related property of its own.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so every read builds a fresh array of four contracts with fresh
    /// SettingDefinition objects. OutputsSchema, however, points at the same static dictionaries
    /// each time: a caller changing a returned setting affects only its copy, but a change to an
    /// OutputsSchema dictionary is seen by every later read. Using static fields declared further
    /// down is fine, because static initializers have run before any instance exists to call this
    /// getter.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        new CapabilityContract
        {
            // These CapabilityId values are the keys executors pair on; getTaskStatus is the one
            // GetTaskStatusExecutor declares. Only getTaskStatus and listTasks set
            // IsSideEffectFree, marking them as reads, while createTask and updateTask leave it at
            // its default. Every DefaultValue is a string, so maxResults defaults to the text 50
            // even though its Type is number. In the updateTask priority select, the option with
            // the empty value is the one labeled to keep the current priority.
            CapabilityId = "createTask",
            DisplayName = "Create Task",
            Icon = "➕",
            Color = "#0891b2",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.Standard,
            HasInput = true,
            HasOutput = true,
            Description = "Creates a new task with title, assignee, priority, and due date. Tasks are stored locally and can be tracked through their lifecycle. Use to automatically create follow-up items from workflow results.",
            Settings = new[]
            {
                new SettingDefinition { Name = "title", Label = "Task Title", Type = "text", Required = true, Placeholder = "Review monthly report" },
                new SettingDefinition { Name = "description", Label = "Task Description", Type = "textarea", Placeholder = "Detailed description of what needs to be done" },
                new SettingDefinition { Name = "assignee", Label = "Assignee (name or email)", Type = "text", Required = true, Placeholder = "assignee@company.example" },
                new SettingDefinition { Name = "priority", Label = "Priority", Type = "select", DefaultValue = "medium",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "low", Label = "Low" },
                        new() { Value = "medium", Label = "Medium" },
                        new() { Value = "high", Label = "High" },
                        new() { Value = "critical", Label = "Critical" }
                    }
                },
                new SettingDefinition { Name = "dueDate", Label = "Due Date (ISO 8601)", Type = "text", Placeholder = "2024-02-15T17:00:00Z" },
                new SettingDefinition { Name = "category", Label = "Category / Project", Type = "text", Placeholder = "Project name or category for grouping" },
                new SettingDefinition { Name = "tags", Label = "Tags (comma-separated)", Type = "text", Placeholder = "urgent, finance, quarterly" }
            },
            OutputsSchema = CreateOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "updateTask",
            DisplayName = "Update Task",
            Icon = "✏️",
            Color = "#0891b2",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.Standard,
            HasInput = true,
            HasOutput = true,
            Description = "Updates an existing task — change status, reassign, or modify details. Common transitions: open → in-progress → completed, or open → cancelled.",
            Settings = new[]
            {
                new SettingDefinition { Name = "taskId", Label = "Task ID", Type = "text", Required = true, Placeholder = "Task ID from Create Task or pipeline" },
                new SettingDefinition { Name = "status", Label = "New Status", Type = "select",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "open", Label = "Open" },
                        new() { Value = "in-progress", Label = "In Progress" },
                        new() { Value = "completed", Label = "Completed" },
                        new() { Value = "cancelled", Label = "Cancelled" },
                        new() { Value = "on-hold", Label = "On Hold" }
                    }
                },
                new SettingDefinition { Name = "assignee", Label = "Reassign To", Type = "text", Placeholder = "Leave empty to keep current assignee" },
                new SettingDefinition { Name = "comment", Label = "Comment / Note", Type = "textarea", Placeholder = "Add a note about this update" },
                new SettingDefinition { Name = "priority", Label = "New Priority", Type = "select",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "", Label = "— Keep Current —" },
                        new() { Value = "low", Label = "Low" },
                        new() { Value = "medium", Label = "Medium" },
                        new() { Value = "high", Label = "High" },
                        new() { Value = "critical", Label = "Critical" }
                    }
                }
            },
            OutputsSchema = UpdateOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "getTaskStatus",
            DisplayName = "Get Task Status",
            Icon = "🔍",
            Color = "#0891b2",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.Standard,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Retrieves the current status and full details of a task. Use to check if a task has been completed before proceeding in a workflow.",
            Settings = new[]
            {
                new SettingDefinition { Name = "taskId", Label = "Task ID", Type = "text", Required = true, Placeholder = "Task ID to look up" }
            },
            OutputsSchema = StatusOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "listTasks",
            DisplayName = "List Tasks",
            Icon = "📋",
            Color = "#0891b2",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.Standard,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Lists tasks with optional filtering by status, assignee, or category. Returns a summary of matching tasks ordered by priority and due date.",
            Settings = new[]
            {
                new SettingDefinition { Name = "filterStatus", Label = "Filter by Status", Type = "select", DefaultValue = "",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "", Label = "— All Statuses —" },
                        new() { Value = "open", Label = "Open" },
                        new() { Value = "in-progress", Label = "In Progress" },
                        new() { Value = "completed", Label = "Completed" },
                        new() { Value = "cancelled", Label = "Cancelled" },
                        new() { Value = "on-hold", Label = "On Hold" }
                    }
                },
                new SettingDefinition { Name = "filterAssignee", Label = "Filter by Assignee", Type = "text", Placeholder = "Leave empty for all assignees" },
                new SettingDefinition { Name = "filterCategory", Label = "Filter by Category", Type = "text", Placeholder = "Leave empty for all categories" },
                new SettingDefinition { Name = "maxResults", Label = "Max Results", Type = "number", DefaultValue = "50" }
            },
            OutputsSchema = ListOutputs
        }
    };

    // ── Output schemas ────────────────────────────────────────────

    private static readonly Dictionary<string, object> CreateOutputs = new()
    {
        ["taskId"] = "string — unique task identifier",
        ["title"] = "string — task title",
        ["assignee"] = "string — assigned person",
        ["status"] = "string — initial status ('open')",
        ["priority"] = "string — task priority",
        ["dueDate"] = "string — ISO 8601 due date",
        ["createdAt"] = "string — ISO 8601 creation time",
        ["ok"] = "boolean — true if task was created"
    };

    /// <summary>
    /// Keys name the fields an updateTask step reports, and values are prose type hints rather than
    /// .NET types, the same style as CreateOutputs; only four fields are listed because an update
    /// reports what changed, not the whole task.
    /// </summary>
    private static readonly Dictionary<string, object> UpdateOutputs = new()
    {
        ["taskId"] = "string — task identifier",
        ["status"] = "string — updated status",
        ["updatedAt"] = "string — ISO 8601 update time",
        ["ok"] = "boolean — true if task was updated"
    };

    /// <summary>
    /// Lists the ten fields a getTaskStatus step reports. The simulated result in
    /// GetTaskStatusExecutor carries each of these keys plus an extra simulated flag. The real path
    /// returns whatever object TaskStore gives back, and nothing in this class checks that object
    /// against these keys.
    /// </summary>
    private static readonly Dictionary<string, object> StatusOutputs = new()
    {
        ["taskId"] = "string — task identifier",
        ["title"] = "string — task title",
        ["assignee"] = "string — assigned person",
        ["status"] = "string — current status",
        ["priority"] = "string — task priority",
        ["dueDate"] = "string — ISO 8601 due date",
        ["description"] = "string — task description",
        ["createdAt"] = "string — ISO 8601 creation time",
        ["updatedAt"] = "string — ISO 8601 last update time",
        ["ok"] = "boolean — true if task was found"
    };

    /// <summary>
    /// Unlike the other schemas this one nests: tasks is an array of summary objects with six of
    /// the fields from StatusOutputs, leaving out description and the timestamps, and taskCount is
    /// the length of that returned array.
    /// </summary>
    private static readonly Dictionary<string, object> ListOutputs = new()
    {
        ["tasks"] = "array — list of tasks {taskId, title, assignee, status, priority, dueDate}",
        ["taskCount"] = "number — number of tasks returned",
        ["ok"] = "boolean — true if listing succeeded"
    };
}
