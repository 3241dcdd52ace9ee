/*
 * Builds a preview of how a set of workflows would take events after export, and never writes
 * anything. For each distinct workflow ID it loads the workflow and its schedule, decrypts the
 * graph, derives the trigger config, classifies the workflow and records an ExportManifest
 * snapshot. IngressRouteBuilder then turns the snapshots into event routes, file-watch routes and
 * warnings. It uses the caller's ingress options, or options merged from the saved workflows when
 * those are empty. The result pairs the routes with localhost dashboard URLs and a sample curl
 * command.
 */
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Events;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Computes deploy-time routing preview — never writes the intake index.
/// </summary>
public sealed class ExportIngressPreviewService
{
    /// <summary>
    /// Compact camelCase JSON for the schedule string that each snapshot stores and the classifier
    /// reads.
    /// </summary>
    private static readonly JsonSerializerOptions ScheduleJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented        = false,
    };

    private readonly IWorkflowRepository _workflows;
    private readonly IWorkflowScheduleStore _schedules;
    private readonly IWorkflowSecretService _secrets;
    private readonly INodeRegistry _registry;

    public ExportIngressPreviewService(
        IWorkflowRepository workflows,
        IWorkflowScheduleStore schedules,
        IWorkflowSecretService secrets,
        INodeRegistry registry)
    {
        _workflows = workflows;
        _schedules = schedules;
        _secrets = secrets;
        _registry = registry;
    }

    public Task<ExportIngressPreview> PreviewSingleAsync(
        int workflowId,
        int dashboardPort,
        ExportIngressOptions? ingress,
        CancellationToken ct = default)
        => PreviewAsync([workflowId], dashboardPort, ingress, ct);

    public async Task<ExportIngressPreview> PreviewAsync(
        IReadOnlyList<int> workflowIds,
        int dashboardPort,
        ExportIngressOptions? ingress,
        CancellationToken ct = default)
    {
        // An empty list is rejected up front. A missing ID later throws KeyNotFoundException, so
        // one bad ID fails the whole preview instead of being skipped.
        if (workflowIds.Count == 0)
            throw new ArgumentException("At least one workflow ID is required.");

        var snapshots = new List<ExportManifest>(workflowIds.Count);
        var items = new List<WorkflowIngressPreviewItem>(workflowIds.Count);
        var requiresApprovalSupport = false;

        // Distinct keeps the order of first occurrence, so [3, 5, 3] yields items for 3 and then
        // 5.
        foreach (var workflowId in workflowIds.Distinct())
        {
            var wf = await _workflows.GetByIdAsync(workflowId)
                     ?? throw new KeyNotFoundException($"Workflow {workflowId} not found.");

            var schedule = await _schedules.GetByWorkflowIdAsync(workflowId);
            var scheduleJson = schedule is not null
                ? JsonSerializer.Serialize(schedule, ScheduleJsonOpts)
                : null;

            // The approval scan, trigger derivation, snapshot and classifier all see this
            // decrypted graph.
            var graphJson = _secrets.DecryptSecrets(wf.GraphJson);
            // The flag only ever turns on: one workflow that needs approval support marks the
            // whole preview.
            if (ExportGraphSecurityScanner.RequiresApprovalSupport(graphJson, null, _registry))
                requiresApprovalSupport = true;

            // Resolves the trigger config from the stored value together with the graph. Through
            // the snapshot, this result drives route resolution.
            var triggerConfigJson = GraphTriggerConfigDeriver.Resolve(wf.TriggerConfigJson, graphJson);

            snapshots.Add(new ExportManifest
            {
                WorkflowId = workflowId,
                WorkflowName = wf.Name,
                GraphJson = graphJson,
                TriggerConfigJson = triggerConfigJson,
                ScheduleJson = scheduleJson,
            });

            items.Add(new WorkflowIngressPreviewItem
            {
                WorkflowId = workflowId,
                WorkflowName = wf.Name,
                IsActive = wf.LifecycleState == LifecycleState.Active,
                IsIngressOnly = IngressWorkflowClassifier.IsIngressOnly(
                    triggerConfigJson, scheduleJson, graphJson),
                HasBackgroundExecution = IngressWorkflowClassifier.HasBackgroundExecution(
                    triggerConfigJson, scheduleJson, graphJson),
                TriggerNodeTypes = IngressWorkflowClassifier.GetGraphTriggerNodeTypes(graphJson).ToList(),
            });
        }

        ExportIngressOptions? saved = null;
        // Saved ingress settings are loaded only when the caller passed none, as IsEmpty judges
        // it. Otherwise saved stays null and the caller's options are used as given in
        // CoalesceWithSaved.
        if (ExportIngressConfigSerializer.IsEmpty(ingress))
        {
            var rows = new List<SavedWorkflow>(workflowIds.Count);
            // Reads each workflow again, with the same not-found failure, so that their saved
            // ingress settings can be merged.
            foreach (var workflowId in workflowIds.Distinct())
            {
                var wf = await _workflows.GetByIdAsync(workflowId)
                         ?? throw new KeyNotFoundException($"Workflow {workflowId} not found.");
                rows.Add(wf);
            }

            saved = ExportIngressConfigSerializer.MergeFromWorkflows(rows);
        }

        var effective = ExportIngressConfigSerializer.CoalesceWithSaved(ingress, saved);
        var routes = IngressRouteBuilder.ResolveEventRoutes(snapshots, effective?.EventRoutes);
        var watchRoutes = IngressRouteBuilder.ResolveFileWatchRoutes(snapshots, effective?.FileWatchRoutes);
        var warnings = IngressRouteBuilder.BuildIngressExportWarnings(snapshots).ToList();

        // Any non-Active workflow adds one extra warning after the builder's warnings.
        if (items.Any(w => !w.IsActive))
        {
            warnings.Add(
                "Some workflows are not Active yet — they will be activated automatically when you export.");
        }

        var baseUrl = $"http://localhost:{dashboardPort}";
        return new ExportIngressPreview
        {
            Workflows = items,
            EventRoutes = routes,
            FileWatchRoutes = watchRoutes,
            Warnings = warnings,
            DashboardPort = dashboardPort,
            EventUrl = $"{baseUrl}/api/agent/event",
            SwaggerUrl = $"{baseUrl}/swagger",
            ResumeUrl = $"{baseUrl}/api/agent/resume",
            SampleCurl = BuildSampleCurl(baseUrl, routes, snapshots),
            RequiresApprovalSupport = requiresApprovalSupport,
        };
    }

    private static string BuildSampleCurl(
        string baseUrl,
        IReadOnlyList<EventRouteRule> eventRoutes,
        IReadOnlyList<ExportManifest> workflows)
    {
        // Prefers the first route whose Source is "http" in any case, then the first route of any
        // kind, and otherwise null.
        var httpRoute = eventRoutes.FirstOrDefault(r =>
                            r.Source.Equals("http", StringComparison.OrdinalIgnoreCase))
                        ?? eventRoutes.FirstOrDefault();

        // Without a route, the workflow ID comes from the first snapshot and the type stays null.
        var workflowId = httpRoute?.WorkflowId ?? workflows.FirstOrDefault()?.WorkflowId;
        var type = httpRoute?.Type;

        var body = new StringBuilder("{");
        if (workflowId is int wid)
            body.Append($"\"workflowId\":{wid}");
        if (!string.IsNullOrWhiteSpace(type))
        {
            if (workflowId is not null)
                body.Append(',');
            body.Append($"\"type\":\"{type}\"");
        }

        // The comma before correlationId is added only when a field comes before it. For example,
        // workflow 7 with type order.created gives
        // {"workflowId":7,"type":"order.created","correlationId":"ext-001","payload":{"hello":"world"}},
        // and with neither only the payload appears.
        if (workflowId is null && string.IsNullOrWhiteSpace(type))
            body.Append("\"payload\":{\"hello\":\"world\"}");
        else
            body.Append(",\"correlationId\":\"ext-001\",\"payload\":{\"hello\":\"world\"}");

        body.Append('}');

        // The token header holds a literal placeholder for the user to replace, and the lines are
        // joined with shell continuations.
        return $"curl -X POST \"{baseUrl}/api/agent/event\" \\\n  -H \"Content-Type: application/json\" \\\n  -H \"X-Agent-Token: YOUR_AGENT_TOKEN\" \\\n  -d '{body}'";
    }
}
