using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Engine;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Api.Services.Export;

// Pre-export lifecycle pipeline: anything captured in a bundle must be in the same
// runtime state an operator promoted it to manually.
//
// Per-workflow walk:
//   * Draft      -> Validating -> Staging -> Active  (3 transitions; each must be legal)
//   * Validating -> Staging -> Active                 (2 transitions)
//   * Staging    -> Active                            (1 transition)
//   * Active     -> --                                (no-op)
//
// Sub-workflows referenced via `childWorkflowId` in a node's settings are walked
// recursively before the parent itself is promoted, so a bundle for the parent never
// embeds a sub-workflow that's still in Draft against the destination server.
public sealed class WorkflowExportLifecyclePromoter
{
    private readonly IWorkflowRepository _workflows;
    private readonly TriggerHostedService _triggerService;
    private readonly ILogger<WorkflowExportLifecyclePromoter> _log;

    public WorkflowExportLifecyclePromoter(
        IWorkflowRepository workflows,
        TriggerHostedService triggerService,
        ILogger<WorkflowExportLifecyclePromoter> log)
    {
        _workflows = workflows;
        _triggerService = triggerService;
        _log = log;
    }

    public async Task EnsureActiveForExportAsync(int workflowId, string promotedBy, CancellationToken ct = default)
    {
        var visited = new HashSet<int>();
        await EnsureActiveRecursiveAsync(workflowId, promotedBy, visited, ct);
    }

    private async Task EnsureActiveRecursiveAsync(int workflowId, string promotedBy, HashSet<int> visited, CancellationToken ct)
    {
        // The visited set stops cycles and shared children: each id is loaded and promoted at most
        // once per export, even if referenced from several parents or from itself.
        if (!visited.Add(workflowId)) return;

        var wf = await _workflows.GetByIdAsync(workflowId)
            ?? throw new KeyNotFoundException($"Workflow {workflowId} not found.");

        // Walk children first, so they are promoted before the parent.
        foreach (var childId in ScanSubWorkflowIds(wf.GraphJson))
        {
            ct.ThrowIfCancellationRequested();
            await EnsureActiveRecursiveAsync(childId, promotedBy, visited, ct);
        }

        if (wf.LifecycleState == LifecycleState.Active) return;

        await PromoteToActiveAsync(workflowId, promotedBy);
    }

    private async Task PromoteToActiveAsync(int workflowId, string promotedBy)
    {
        // Reloads rather than reusing the caller's copy, since promoting children may have run in
        // between and the stored state is what the transitions must start from.
        var wf = await _workflows.GetByIdAsync(workflowId)
            ?? throw new KeyNotFoundException($"Workflow {workflowId} not found.");

        if (wf.LifecycleState == LifecycleState.Active) return;

        // Each transition is followed by a reload so the next branch sees the new state.
        if (wf.LifecycleState == LifecycleState.Draft)
        {
            // The branches fall through in order, so a Draft workflow passes all three steps in
            // one call; the reload lets the next check see the new state.
            await _workflows.SetLifecycleStateAsync(workflowId, LifecycleState.Validated,
                validatedAt: DateTime.UtcNow);
            wf = await _workflows.GetByIdAsync(workflowId);
        }

        if (wf.LifecycleState == LifecycleState.Validated)
        {
            // Sign the validation with the exporting user's name so a later audit can trace
            // which operator's export pushed this workflow into Staging.
            await _workflows.SetLifecycleStateAsync(workflowId, LifecycleState.Staging,
                safetyConfirmationRef: $"export-{promotedBy}-{DateTime.UtcNow:O}");
            wf = await _workflows.GetByIdAsync(workflowId);
        }

        if (wf.LifecycleState == LifecycleState.Staging)
        {
            // Active write + trigger lifecycle.
            await _triggerService.DeactivateAsync(workflowId);
            await _workflows.SetLifecycleStateAsync(workflowId, LifecycleState.Active);
            await _workflows.SetActiveAsync(workflowId, true);

            // Reloaded after the Active write so the triggers start from the stored name, graph,
            // policy and version.
            wf = await _workflows.GetByIdAsync(workflowId);

            try
            {
                _triggerService.Activate(workflowId, wf.Name, wf.GraphJson, wf.ExecutionPolicyJson,
                    wf.TriggerConfigJson, wf.Version);
            }
            catch (Exception ex)
            {
                // A trigger start failure is only logged: the workflow stays Active and the export
                // goes on.
                _log.LogWarning(ex, "[Export] Trigger loop failed to start for workflow #{Id} during export promote.", workflowId);
            }

            _log.LogInformation("[Export] Workflow #{Id} '{Name}' auto-promoted to Active for export by {User}",
                workflowId, wf.Name, promotedBy);
        }
    }

    // Walk the graph JSON and yield every workflow id referenced via a node's
    // `data.settings.childWorkflowId` key. Malformed JSON yields nothing, so a workflow
    // with a broken graph can still be exported.
    internal static IEnumerable<int> ScanSubWorkflowIds(string? graphJson)
    {
        if (string.IsNullOrWhiteSpace(graphJson)) yield break;

        JsonDocument doc;
        // Any parse failure ends the scan with no ids rather than failing the export.
        try { doc = JsonDocument.Parse(graphJson); }
        catch { yield break; }

        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("nodes", out var nodes)) yield break;
            // EnumerateArray throws if "nodes" is not an array; only the parse step is guarded.
            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("data", out var data)) continue;
                if (!data.TryGetProperty("settings", out var settings)) continue;
                if (!settings.TryGetProperty("childWorkflowId", out var childIdEl)) continue;

                // Accepts the id as a JSON number or a numeric string; GetInt32 throws on a
                // non-integer or out-of-range number, and GetString throws on kinds other than
                // string or null.
                int childId = childIdEl.ValueKind == JsonValueKind.Number
                    ? childIdEl.GetInt32()
                    : int.TryParse(childIdEl.GetString(), out var parsed) ? parsed : 0;

                // Zero stands for an unparsable string; zero and negative ids are never walked.
                if (childId > 0) yield return childId;
            }
        }
    }
}
