using System.Text.Json.Serialization;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Core.Engine;

/// <summary>
/// Snapshot of one workflow run, persisted between steps so a Suspended run can be reloaded and
/// resumed where it stopped.
/// </summary>
public class ExecutionContext
{
    public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    public int WorkflowId { get; set; }
    /// <summary>
    /// Workflow version at the time the run began. Used by the resume path to verify that the
    /// supplied WorkflowDefinition matches the version that produced this context — otherwise
    /// node IDs may have moved or vanished and the resume would fail mysteriously.
    /// </summary>
    public int WorkflowVersion { get; set; } = 1;
    public string WorkflowName { get; set; } = string.Empty;

    /// <summary>
    /// Schema version for this context's JSON shape. The orchestrator increments it whenever
    /// a stored context can no longer be safely resumed by an older DLL. Older persisted
    /// contexts deserialise with the property's default and are accepted at the current
    /// version; future schema-breaking changes will flip this to a higher value so an
    /// outdated DLL refuses to resume rather than corrupting in-flight state.
    /// </summary>
    public int ContextVersion { get; set; } = 1;

    /// <summary>
    /// For Suspended runs: returns null when this context can be safely resumed against the
    /// supplied workflow definition; otherwise returns a human-readable reason. Callable by
    /// API / orchestrator code before scheduling a resume so that mismatched workflows fail
    /// fast with a clear error instead of running into nodes that no longer exist.
    /// </summary>
    public string? CheckResumeCompatibility(WorkflowDefinition workflow)
    {
        // Checks run in order and the first failure wins, so an id mismatch is reported before any
        // version or node drift.
        if (workflow.WorkflowId != WorkflowId)
            return $"WorkflowId mismatch: context has {WorkflowId}, supplied definition has {workflow.WorkflowId}.";

        // Only exact equality is accepted: a definition one version newer is refused just like an
        // older one.
        if (workflow.Version != WorkflowVersion)
            return $"WorkflowVersion mismatch: context was started on v{WorkflowVersion}, supplied definition is v{workflow.Version}. Resume is not safe across version changes.";

        // Every NodeOutputs key must be a node still present in the definition (the "__trigger__"
        // sentinel is the only known synthetic key we record). Drift means the graph was edited
        // mid-suspension and the resume would try to follow wires that no longer exist.
        var liveNodeIds = workflow.Nodes.Select(n => n.NodeId).ToHashSet();
        // An empty NodeOutputs passes this loop, so a run suspended before any node produced
        // output is accepted on id and version alone.
        foreach (var outputKey in NodeOutputs.Keys)
        {
            // The trigger payload has no matching node in the graph, so it must be exempt or every
            // triggered run would fail this check.
            if (outputKey == "__trigger__") continue;
            if (!liveNodeIds.Contains(outputKey))
                return $"Node '{outputKey}' is present in NodeOutputs (already executed) but missing from the workflow definition. The graph may have changed.";
        }

        // Null means compatible; any non-null string is the reason to refuse.
        return null;
    }

    /// <summary>
    /// Distinguishes manual / scheduled / retry / resume runs for policy decisions
    /// (e.g. retry policies aren't applied to scheduled runs) and audit display.
    /// Defaults to <see cref="ExecutionMode.Real"/> so any caller that doesn't
    /// set it explicitly behaves like a direct operator-triggered run.
    /// </summary>
    public ExecutionMode ExecutionMode { get; set; } = ExecutionMode.Real;

    /// <summary>
    /// Live variable store for this run.
    /// Excluded from JSON so it never gets serialised with every persisted context update.
    /// </summary>
    [JsonIgnore]
    public IVariableStore? VariableStore { get; set; }

    /// <summary>
    /// New contexts start as Running, so a freshly deserialised context that lacks the field also
    /// reads as Running.
    /// </summary>
    public WorkflowRunState State { get; set; } = WorkflowRunState.Running;
    public string CurrentNodeId { get; set; } = string.Empty;

    // Populated when Suspended: which gate paused the run.
    // PendingApprovalNodeId = Human Approval node, PendingArmNodeId = Hardware ARM checkpoint.
    public string? PendingApprovalNodeId { get; set; }
    /// <summary>
    /// Only one of the pending gate fields is expected to be set for a given suspension; they
    /// describe which kind of gate to resume from.
    /// </summary>
    public string? PendingArmNodeId { get; set; }
    /// <summary>
    /// The event gate is identified by both the node and the event name it waits for.
    /// </summary>
    public string? PendingEventNodeId { get; set; }
    public string? PendingEventName { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Values are untyped; after a JSON round trip they come back as whatever the serializer
    /// produces, not the original CLR types.
    /// </summary>
    public Dictionary<string, object?> Variables { get; set; } = new();

    // NodeOutputs is keyed by NodeId; value is whatever the connector returned in Data.
    // The trigger payload is stored under the key "__trigger__".
    public Dictionary<string, object?> NodeOutputs { get; set; } = new();

    // Accumulated log lines — readable later for audit purposes
    public List<AuditEntry> AuditLog { get; set; } = new();

    /// <summary>
    /// Appends only; entries are never removed here, so the log grows for the life of the run and
    /// is stamped in UTC.
    /// </summary>
    public void Audit(string nodeId, string action, string detail, bool isError = false,
        string operatorId = "", string operatorRole = "")
    {
        AuditLog.Add(new AuditEntry
        {
            NodeId       = nodeId,
            Action       = action,
            Detail       = detail,
            IsError      = isError,
            OperatorId   = operatorId,
            OperatorRole = operatorRole,
            Timestamp    = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Defaults to the moment the object is built, so a deserialised context keeps its stored value
    /// only when the JSON supplies one.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stays null until the run reaches a terminal state.
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>Payload from the event that triggered this run (may be null for manual runs).</summary>
    public object? TriggerPayload { get; set; }

    /// <summary>User who initiated this run (for user-scoped filtering).</summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Optional; null means the run is not scoped to a workspace.
    /// </summary>
    public string? WorkspaceId { get; set; }

    /// <summary>
    /// Optional operator-supplied idempotency key. When set, two starts that produce the
    /// same key inside the configured window are treated as the same logical run and the
    /// second request returns the existing <see cref="RunId"/>. Useful for webhook retries
    /// and double-clicks where the operator expectation is "do it once".
    /// </summary>
    public string? IdempotencyKey { get; set; }

    /// <summary>Attempt counter; incremented by the retry path.</summary>
    public int AttemptNumber { get; set; }

    /// <summary>Per-workflow state that components can use as a backing store (counters, latches, etc.).</summary>
    public Dictionary<string, Dictionary<string, object?>> ComponentState { get; set; } = new();

    /// <summary>Returns (or creates) the component-state partition for the given node ID.</summary>
    public Dictionary<string, object?> GetComponentState(string nodeId)
    {
        // Creates and stores the partition on first use, so callers always get the same live
        // dictionary back and can mutate it in place.
        if (!ComponentState.TryGetValue(nodeId, out var state))
            ComponentState[nodeId] = state = new();
        // Never returns null, even for a node id not yet seen.
        return state;
    }

    /// <summary>
    /// Nodes marked for skipping by an upstream component (e.g. If/Else). Engine's
    /// AdvancePolicy treats skipped nodes as not-executed so AllInputs / ArmedInputs
    /// don't wait on them.
    /// </summary>
    public HashSet<string> BlockedNodeIds { get; set; } = new();

    /// <summary>
    /// Nodes armed by a non-resolved Arm Point. Cleared when their Arm Point is re-evaluated.
    /// </summary>
    public HashSet<string> ArmedNodeIds { get; set; } = new();

    /// <summary>
    /// Per-node blocked source handles. When a node has entries here, outgoing edges from any of those
    /// handles are skipped — propagating the skip and clearing ArmedNodeIds for the downstream node.
    /// Used by Arm Point's last-armed-wins behaviour to suspend the losing parallel branches.
    /// </summary>
    public Dictionary<string, HashSet<string>> BlockedBranchHandles { get; set; } = new();

    // ── Approval SLA ──────────────────────────────────────────────────────────
    /// <summary>Workflow-level approval timeout policy, copied here at run start so resume
    /// paths can re-evaluate without re-deriving the workflow definition.</summary>
    public ApprovalTimeoutPolicy ApprovalTimeoutPolicy { get; set; } = new();

    /// <summary>UTC instant at which the current pending approval times out. Null when not
    /// suspended on an approval, or when the policy resolves to NoAutomaticAction.</summary>
    public DateTime? ApprovalTimeoutAt { get; set; }

    /// <summary>True once the policy has been evaluated and an escalation INotification has
    /// been published for this run. Idempotency flag — prevents repeated escalations across
    /// scheduler ticks.</summary>
    public bool ApprovalTimeoutEscalated { get; set; }
}
