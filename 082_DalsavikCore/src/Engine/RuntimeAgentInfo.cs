namespace Dalsavik.Core.Engine;

/// <summary>
/// Sent by an agent (device) on every heartbeat to the operator dashboard.
/// Posted to the admin HeartbeatUrl endpoint at regular intervals so the admin can monitor runtime health.
/// </summary>
public sealed class RuntimeAgentHeartbeat
{
    /// <summary>Unique identifier of the agent this heartbeat came from.</summary>
    public string AgentId { get; set; } = string.Empty;

    /// <summary>Human-readable display name for the agent.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Name of the workflow currently loaded on this agent.</summary>
    public string WorkflowName { get; set; } = string.Empty;

    /// <summary>ID of the workflow currently executing on this agent.</summary>
    public int WorkflowId { get; set; }

    /// <summary>Workflow version that was active when the current job started.</summary>
    public int WorkflowVersion { get; set; }

    /// <summary>Current operating status reported by the agent.</summary>
    public AgentStatus Status { get; set; } = AgentStatus.Idle;

    /// <summary>Job currently in-flight on the agent, if any.</summary>
    public string? ActiveJobId { get; set; }

    /// <summary>UTC timestamp when the active job started executing.</summary>
    public DateTime? ActiveJobStartedAt { get; set; }

    /// <summary>Reachable dashboard URL for local network access.</summary>
    public string? DashboardUrl { get; set; }

    /// <summary>Localhost dashboard URL for self-lookup by AgentHost.</summary>
    public string? DashboardUrlLocal { get; set; }

    /// <summary>Friendly name of the bundle currently loaded on this agent.</summary>
    public string? BundleName { get; set; }

    /// <summary>ID of the bundle currently loaded on this agent.</summary>
    public string? BundleId { get; set; }

    /// <summary>
    /// Health/status of every workflow currently loaded on the agent. Surfaces to the
    /// Studio agent dashboard so non-active workflows still show as Ready/Running/Error
    /// instead of being invisible. Null/empty if the agent doesn't track per-workflow
    /// state — Studio falls back to (Status, WorkflowId, WorkflowName).
    /// </summary>
    public List<WorkflowStatusEntry>? WorkflowStatuses { get; set; }

    /// <summary>
    /// Admin → agent control messages this heartbeat is acking. Populated when the agent
    /// previously had queued <c>AgentManagementCommand</c>s (Restart/Stop/Pause/Resume)
    /// execute, or fail. Use the WebSocket hub instead for low-latency control — this
    /// field exists so firewalled / HTTP-only agents still see command outcomes.
    /// </summary>
    public List<AgentCommandResult>? CommandResults { get; set; }

    /// <summary>
    /// Recent agent-debug trace events (WebSocket lifecycle, register results, …) that
    /// haven't been shipped to the websocket hub yet. Carried on the heartbeat so an
    /// agent without a working WS connection still surfaces these to Studio's Events
    /// panel via the in-memory ActivityEvents buffer.
    /// </summary>
    public List<AgentActivityEvent>? ActivityEvents { get; set; }

    /// <summary>
    /// New log lines captured locally since the last heartbeat, ferried through the
    /// admin response so Studio's live log tail isn't blind on agents whose log-tap
    /// websocket can't connect. Agents fall back to the websocket hub when it's
    /// reachable — duplicates are deduped server-side by (agentId, localTimestamp, args).
    /// </summary>
    public List<AgentLogLine>? LogLines { get; set; }

    /// <summary>Bundle/package ID the agent is bound to (legacy name — still populated so
    /// older Studio builds keep working, but new code should read <c>BundleId</c>).</summary>
    public string? PackageId { get; set; }

    /// <summary>
    /// Self-declared binding mode — <c>"package"</c> when the agent has loaded a bundle,
    /// or <c>"adhoc"</c> when it's connected to Studio but not running a deployed bundle.
    /// Studio's agent dashboard uses this to colour the BUNDLE field green / orange / red
    /// without having to derive it from Status alone.
    /// </summary>
    public string? BindingMode { get; set; }

    /// <summary>
    /// Per-device-instance health rollup, produced on the device by
    /// DeviceHealthPoller and passed through Studio unchanged.
    /// </summary>
    public DeviceHealthRollup? DeviceHealth { get; set; }
}

/// <summary>
/// One workflow's status row inside a <see cref="RuntimeAgentHeartbeat"/>.
/// Studio renders one card per entry, sorted active-first.
/// </summary>
public sealed class WorkflowStatusEntry
{
    /// <summary>
    /// WorkflowId identifies the row; Status defaults to Idle when not reported.
    /// </summary>
    public int WorkflowId { get; set; }
    public string WorkflowName { get; set; } = string.Empty;
    public int WorkflowVersion { get; set; }
    public AgentStatus Status { get; set; } = AgentStatus.Idle;
    public string? ActiveJobId { get; set; }
}

/// <summary>
/// In-memory record of a currently-online agent, held by the admin's AgentRegistry.
/// Updated on each heartbeat and served to the dashboard for live monitoring.
/// </summary>
public sealed class RuntimeAgentInfo
{
    /// <summary>Unique identifier of the agent within the admin's registry.</summary>
    public string AgentId { get; set; } = string.Empty;

    /// <summary>Identifier of the user or account that owns this agent.</summary>
    public string? OwnerId { get; set; }

    /// <summary>Human-readable display name for the agent.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Name of the workflow the agent is currently running.</summary>
    public string WorkflowName { get; set; } = string.Empty;

    /// <summary>ID of the workflow the agent is currently running.</summary>
    public int WorkflowId { get; set; }

    /// <summary>Workflow version active when the current job began.</summary>
    public int WorkflowVersion { get; set; }

    /// <summary>Most recently reported operating status.</summary>
    public AgentStatus Status { get; set; }

    /// <summary>UTC timestamp of the most recent heartbeat from this agent.</summary>
    public DateTime LastHeartbeatAt { get; set; } = DateTime.UtcNow;

    /// <summary>UTC timestamp when this agent first registered with the admin.</summary>
    public DateTime RegisteredAt { get; set; } = DateTime.UtcNow;

    /// <summary>Job currently in-flight, if any.</summary>
    public string? ActiveJobId { get; set; }

    /// <summary>UTC timestamp when the active job started.</summary>
    public DateTime? ActiveJobStartedAt { get; set; }

    /// <summary>How long the current active job has been running, or null if idle.</summary>
    public TimeSpan? ActiveJobDuration => ActiveJobStartedAt.HasValue
        ? DateTime.UtcNow - ActiveJobStartedAt.Value
        : null;

    /// <summary>Reachable dashboard URL for local network access.</summary>
    public string? DashboardUrl { get; set; }

    /// <summary>Localhost dashboard URL for self-lookup by AgentHost.</summary>
    public string? DashboardUrlLocal { get; set; }

    /// <summary>Friendly name of the bundle currently loaded on the agent.</summary>
    public string? BundleName { get; set; }

    /// <summary>ID of the bundle currently loaded on the agent.</summary>
    public string? BundleId { get; set; }

    /// <summary>
    /// Per-workflow status breakdown across all loaded workflows. Empty
    /// (or null) falls back to the legacy single-status display. The Studio
    /// agent card uses this to surface non-active workflows in their own
    /// status rows, sorted active-first.
    /// </summary>
    public List<WorkflowStatusEntry>? WorkflowStatuses { get; set; }

    /// <summary>
    /// Per-device-instance health rollup, produced on the device by
    /// DeviceHealthPoller and passed through the admin API unchanged.
    /// Studio's agent card renders a colour dot per entry.
    /// </summary>
    public DeviceHealthRollup? DeviceHealth { get; set; }
}
