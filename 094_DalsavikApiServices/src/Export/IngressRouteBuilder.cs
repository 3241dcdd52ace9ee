/*
 * Builds routing metadata for an export bundle from workflow manifests: event routes for HTTP and
 * MQTT, file-watch routes, and warnings. Workflows that IngressWorkflowClassifier marks as
 * ingress-only get automatic event routes. User-supplied event routes are first checked by
 * ValidateEventRoutes, then trimmed and defaulted by NormalizeEventRoutes. The automatic routes
 * are then merged in, and RouteKey is used to compare routes. Bad input raises ArgumentException
 * rather than being dropped.
 */
using Dalsavik.Core.Events;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Builds default event/file-watch route metadata for export manifests from workflow metadata.
/// </summary>
public static class IngressRouteBuilder
{
    /// <summary>
    /// Caps only the user-supplied event routes; automatic routes added during merging are not
    /// counted, so a resolved list can hold more.
    /// </summary>
    public const int MaxEventRoutes = 30;
    public const int MaxFileWatchRoutes = 20;

    public static List<EventRouteRule> BuildEventRoutes(IReadOnlyList<ExportManifest> workflows)
    {
        var ingressWorkflows = workflows
            .Where(w => IngressWorkflowClassifier.IsIngressOnly(w.TriggerConfigJson, w.ScheduleJson, w.GraphJson))
            .ToList();
        if (ingressWorkflows.Count == 0)
            return [];

        var routes = new List<EventRouteRule>();
        // With a single ingress workflow the routes carry no Type, so any HTTP or MQTT event
        // reaches it. With several, each workflow gets a type, for example "workflow.7" for id 7,
        // and two routes, so three ingress workflows yield six routes.
        if (ingressWorkflows.Count == 1)
        {
            var w = ingressWorkflows[0];
            routes.Add(new EventRouteRule { Source = "http", WorkflowId = w.WorkflowId, WorkflowName = w.WorkflowName });
            routes.Add(new EventRouteRule { Source = "mqtt", WorkflowId = w.WorkflowId, WorkflowName = w.WorkflowName });
            return routes;
        }

        foreach (var w in ingressWorkflows)
        {
            var type = $"workflow.{w.WorkflowId}";
            routes.Add(new EventRouteRule { Source = "http", Type = type, WorkflowId = w.WorkflowId, WorkflowName = w.WorkflowName });
            routes.Add(new EventRouteRule { Source = "mqtt", Type = type, WorkflowId = w.WorkflowId, WorkflowName = w.WorkflowName });
        }

        return routes;
    }

    public static List<EventRouteRule> ResolveEventRoutes(
        IReadOnlyList<ExportManifest> workflows,
        IReadOnlyList<EventRouteRule>? userRoutes)
    {
        var auto = BuildEventRoutes(workflows);
        if (userRoutes == null || userRoutes.Count == 0)
            return auto;

        // Validation runs on the raw user routes, before normalization fills a missing workflow id
        // for single-workflow exports.
        ValidateEventRoutes(workflows, userRoutes);
        var normalized = NormalizeEventRoutes(workflows, userRoutes);

        // Add auto-routes only for workflows without an explicit route, unless an identical source+type+workflow route exists.
        var explicitWorkflows = normalized.Where(r => r.WorkflowId.HasValue).Select(r => r.WorkflowId!.Value).ToHashSet();
        // A user route naming workflow 5 suppresses both automatic routes for workflow 5.
        // Automatic routes for other workflows are appended after all user routes.
        foreach (var autoRoute in auto)
        {
            if (autoRoute.WorkflowId is { } wid && explicitWorkflows.Contains(wid))
                continue;
            if (normalized.Any(r => RouteKey(r) == RouteKey(autoRoute)))
                continue;
            normalized.Add(autoRoute);
        }

        return normalized;
    }

    public static List<FileWatchRoute> ResolveFileWatchRoutes(
        IReadOnlyList<ExportManifest> workflows,
        IReadOnlyList<FileWatchRoute>? userRoutes)
    {
        // File-watch routes are never generated automatically, so absent user routes give an empty
        // list.
        if (userRoutes == null || userRoutes.Count == 0)
            return [];

        if (userRoutes.Count > MaxFileWatchRoutes)
            throw new ArgumentException($"Maximum {MaxFileWatchRoutes} file watch routes allowed. Requested: {userRoutes.Count}.");

        // ToDictionary throws if two manifests share a WorkflowId.
        var workflowIds = workflows.ToDictionary(w => w.WorkflowId);
        var result = new List<FileWatchRoute>(userRoutes.Count);

        foreach (var route in userRoutes)
        {
            if (string.IsNullOrWhiteSpace(route.Path))
                throw new ArgumentException("File watch route path is required.");

            // An omitted workflow id defaults to the only workflow when the export has exactly
            // one; otherwise the route is rejected.
            int? workflowId = route.WorkflowId ?? (workflows.Count == 1 ? workflows[0].WorkflowId : null);
            if (workflowId == null)
                throw new ArgumentException("File watch route requires workflowId when exporting multiple workflows.");
            if (!workflowIds.TryGetValue(workflowId.Value, out var wf))
                throw new ArgumentException($"File watch route references workflow {workflowId} which is not in this export.");

            result.Add(new FileWatchRoute
            {
                Path = route.Path.Trim(),
                Filter = string.IsNullOrWhiteSpace(route.Filter) ? "*.*" : route.Filter.Trim(),
                Type = string.IsNullOrWhiteSpace(route.Type) ? null : route.Type.Trim(),
                WorkflowId = workflowId,
                WorkflowName = wf.WorkflowName,
                IncludeSubdirectories = route.IncludeSubdirectories,
            });
        }

        return result;
    }

    public static List<string> BuildIngressExportWarnings(IReadOnlyList<ExportManifest> workflows)
    {
        var ingress = workflows
            .Where(w => IngressWorkflowClassifier.IsIngressOnly(w.TriggerConfigJson, w.ScheduleJson, w.GraphJson))
            .ToList();
        // Zero or one ingress workflow needs no typed requests, matching the untyped routes
        // BuildEventRoutes produces for a single workflow.
        if (ingress.Count <= 1)
            return [];

        return
        [
            "INGRESS: This bundle contains multiple ingress-only workflows. HTTP/MQTT requests must include type \"workflow.{id}\" (see eventRoutes in the manifest) or specify workflowId explicitly in each request."
        ];
    }

    private static List<EventRouteRule> NormalizeEventRoutes(
        IReadOnlyList<ExportManifest> workflows,
        IReadOnlyList<EventRouteRule> userRoutes)
    {
        var workflowIds = workflows.ToDictionary(w => w.WorkflowId);
        var result = new List<EventRouteRule>(userRoutes.Count);

        foreach (var route in userRoutes)
        {
            // A blank source defaults to "http". Lowercasing turns "MQTT " into "mqtt", so
            // RouteKey comparisons line up with the automatic routes.
            var source = string.IsNullOrWhiteSpace(route.Source) ? "http" : route.Source.Trim().ToLowerInvariant();
            int? workflowId = route.WorkflowId ?? (workflows.Count == 1 ? workflows[0].WorkflowId : null);
            // The caller's name survives only when no workflow id resolves; otherwise the
            // manifest's name replaces it.
            string? workflowName = route.WorkflowName;
            if (workflowId is { } wid)
            {
                if (!workflowIds.TryGetValue(wid, out var wf))
                    throw new ArgumentException($"Event route references workflow {wid} which is not in this export.");
                workflowName = wf.WorkflowName;
            }

            result.Add(new EventRouteRule
            {
                Source = source,
                Type = string.IsNullOrWhiteSpace(route.Type) ? null : route.Type.Trim(),
                WorkflowId = workflowId,
                WorkflowName = workflowName,
            });
        }

        return result;
    }

    private static void ValidateEventRoutes(IReadOnlyList<ExportManifest> workflows, IReadOnlyList<EventRouteRule> userRoutes)
    {
        if (userRoutes.Count > MaxEventRoutes)
            throw new ArgumentException($"Maximum {MaxEventRoutes} event routes allowed. Requested: {userRoutes.Count}.");

        // Single-workflow exports may omit workflowId because normalization fills it in.
        if (workflows.Count > 1 && userRoutes.Any(r => r.WorkflowId == null))
            throw new ArgumentException("Event routes in a bundle export must specify workflowId for each route.");
    }

    /// <summary>
    /// Joins source, type (null as empty) and workflow id with "|", for example "http||5" for an
    /// untyped HTTP route to workflow 5.
    /// </summary>
    private static string RouteKey(EventRouteRule route) =>
        $"{route.Source}|{route.Type ?? string.Empty}|{route.WorkflowId}";
}
