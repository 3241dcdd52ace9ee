/*
 * Appends an optional event-ingress section to a plain-text README being built in a caller-owned
 * StringBuilder, for either a single-workflow or a bundle export. Each public entry first checks
 * for ingress content and writes nothing if none is found. Ingress content means event routes,
 * file-watch routes, or a workflow the classifier reports as ingress-only. Otherwise it appends,
 * in a fixed order, a header, an authentication note, the routes, an HTTP trigger example, the
 * resume rules and an idempotency note. The bundle path reuses the single-workflow helpers and
 * hands the HTTP example its first workflow.
 */
using Dalsavik.Core.Events;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalsavik.Api.Services.Export;

public static class IngressExportReadmeBuilder
{
    /// <summary>
    /// dashboardPort is written verbatim into localhost URLs; unlike BuildPublicDashboardUrl,
    /// nothing here range-checks it.
    /// </summary>
    public static void AppendSingleWorkflowSection(
        StringBuilder sb,
        ExportManifest manifest,
        int dashboardPort)
    {
        if (!HasIngressContent(manifest.EventRoutes, manifest.FileWatchRoutes, manifest))
            return;

        AppendHeader(sb);
        AppendAgentTokenNote(sb, manifest.AgentToken, dashboardPort);
        AppendRoutes(sb, manifest.EventRoutes, manifest.FileWatchRoutes);
        AppendHttpExample(sb, manifest, dashboardPort, isBundle: false);
        AppendResumeRules(sb);
        AppendIdempotencyNote(sb);
    }

    /// <summary>
    /// Shares every step with the single-workflow path except the content check and the HTTP
    /// example, which take the bundle's own overloads.
    /// </summary>
    public static void AppendBundleSection(
        StringBuilder sb,
        BundleManifest bundle,
        int dashboardPort)
    {
        if (!HasIngressContent(bundle.EventRoutes, bundle.FileWatchRoutes, bundle.Workflows))
            return;

        AppendHeader(sb);
        AppendAgentTokenNote(sb, bundle.AgentToken, dashboardPort);
        AppendRoutes(sb, bundle.EventRoutes, bundle.FileWatchRoutes);
        AppendHttpExample(sb, bundle, dashboardPort, isBundle: true);
        AppendResumeRules(sb);
        AppendIdempotencyNote(sb);
    }

    /// <summary>
    /// Routes are checked first, so the classifier parses the trigger, schedule and graph JSON only
    /// when both route lists are empty.
    /// </summary>
    private static bool HasIngressContent(
        IReadOnlyList<EventRouteRule> eventRoutes,
        IReadOnlyList<FileWatchRoute> fileWatchRoutes,
        ExportManifest manifest)
    {
        return eventRoutes.Count > 0
            || fileWatchRoutes.Count > 0
            || IngressWorkflowClassifier.IsIngressOnly(
                manifest.TriggerConfigJson,
                manifest.ScheduleJson,
                manifest.GraphJson);
    }

    /// <summary>
    /// Returns true at the first ingress-only workflow. With no routes and an empty workflow list
    /// it returns false, so the section is skipped.
    /// </summary>
    private static bool HasIngressContent(
        IReadOnlyList<EventRouteRule> eventRoutes,
        IReadOnlyList<FileWatchRoute> fileWatchRoutes,
        IReadOnlyList<ExportManifest> workflows)
    {
        if (eventRoutes.Count > 0 || fileWatchRoutes.Count > 0)
            return true;
        return workflows.Any(w => IngressWorkflowClassifier.IsIngressOnly(
            w.TriggerConfigJson,
            w.ScheduleJson,
            w.GraphJson));
    }

    private static void AppendHeader(StringBuilder sb)
    {
        sb.AppendLine("── Event Ingress (HTTP / MQTT / File) ───────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  This package supports external events through the runtime agent.");
        sb.AppendLine("  Heartbeat and control-plane commands are unchanged.");
        sb.AppendLine();
    }

    /// <summary>
    /// The token value itself is never written; only whether it is present changes the text.
    /// </summary>
    private static void AppendAgentTokenNote(StringBuilder sb, string agentToken, int dashboardPort)
    {
        sb.AppendLine("  Authentication:");
        sb.AppendLine("    Header X-Agent-Token: <agent token from export manifest>");
        sb.AppendLine($"    Swagger UI: http://localhost:{dashboardPort}/swagger");
        if (!string.IsNullOrWhiteSpace(agentToken))
        {
            sb.AppendLine("    (Token is embedded in the encrypted manifest — do not share the package.)");
        }
        sb.AppendLine("    Without a token, only localhost requests are accepted.");
        sb.AppendLine();
    }

    /// <summary>
    /// The event-route block writes nothing when empty, but the file-watch block always writes
    /// either its list or a hint pointing at Runtime:FileWatch:Routes. A blank type prints as "(any
    /// type)" and a null filter as "*.*".
    /// </summary>
    private static void AppendRoutes(
        StringBuilder sb,
        IReadOnlyList<EventRouteRule> eventRoutes,
        IReadOnlyList<FileWatchRoute> fileWatchRoutes)
    {
        if (eventRoutes.Count > 0)
        {
            sb.AppendLine("  eventRoutes (written at export):");
            foreach (var route in eventRoutes)
            {
                var typeLabel = string.IsNullOrWhiteSpace(route.Type) ? "(any type)" : route.Type;
                sb.AppendLine($"    • {route.Source} type={typeLabel} → workflow {route.WorkflowId} ({route.WorkflowName})");
            }

            sb.AppendLine();
        }

        if (fileWatchRoutes.Count > 0)
        {
            sb.AppendLine("  fileWatchRoutes (written at export):");
            foreach (var route in fileWatchRoutes)
            {
                sb.AppendLine($"    • {route.Path} filter={route.Filter ?? "*.*"} → workflow {route.WorkflowId}");
            }

            sb.AppendLine();
        }
        else
        {
            sb.AppendLine("  fileWatchRoutes: none in manifest. Add paths in bin/appsettings.json under");
            sb.AppendLine("    Runtime:FileWatch:Routes or edit the manifest after export.");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// For bundles a fixed example with an explicit workflowId is written, and the method returns
    /// before reading the manifest's routes.
    /// </summary>
    private static void AppendHttpExample(
        StringBuilder sb,
        ExportManifest manifest,
        int dashboardPort,
        bool isBundle)
    {
        sb.AppendLine("  Trigger a workflow:");
        sb.AppendLine($"    POST http://localhost:{dashboardPort}/api/agent/event");
        sb.AppendLine("    X-Agent-Token: <token>");
        sb.AppendLine("    Content-Type: application/json");
        sb.AppendLine();

        if (isBundle)
        {
            sb.AppendLine("    { \"workflowId\": 42, \"type\": \"order.received\", \"correlationId\": \"ext-1\",");
            sb.AppendLine("      \"payload\": { \"orderId\": \"A-100\" } }");
            sb.AppendLine();
            sb.AppendLine("  Multi-workflow bundles with ingress-only workflows may require");
            sb.AppendLine("  type \"workflow.{id}\" when eventRoutes define typed routes.");
            return;
        }

        // The single-workflow example uses the first event route with a non-blank type. For
        // example, routes typed "" and "invoice.created" give an example typed "invoice.created".
        // Without any typed route, a fixed example is written.
        if (manifest.EventRoutes.Any(r => !string.IsNullOrWhiteSpace(r.Type)))
        {
            var exampleType = manifest.EventRoutes.First(r => !string.IsNullOrWhiteSpace(r.Type)).Type;
            // The doubled braces produce literal JSON braces inside the interpolated string.
            sb.AppendLine($"    {{ \"type\": \"{exampleType}\", \"payload\": {{ \"hello\": \"world\" }} }}");
        }
        else
        {
            sb.AppendLine("    { \"type\": \"order.received\", \"correlationId\": \"ext-1\",");
            sb.AppendLine("      \"payload\": { \"orderId\": \"A-100\" } }");
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Indexing Workflows[0] requires the bundle to hold at least one workflow. AppendBundleSection
    /// can reach this point on routes alone, even when no workflow is ingress-only.
    /// </summary>
    private static void AppendHttpExample(
        StringBuilder sb,
        BundleManifest bundle,
        int dashboardPort,
        bool isBundle)
    {
        AppendHttpExample(sb, bundle.Workflows[0], dashboardPort, isBundle);
    }

    /// <summary>
    /// Writes fixed text describing the resume endpoint's validation and status codes; nothing here
    /// checks or enforces those rules.
    /// </summary>
    private static void AppendResumeRules(StringBuilder sb)
    {
        sb.AppendLine("  Resume Wait For Event:");
        sb.AppendLine("    POST /api/agent/resume");
        sb.AppendLine("    { \"eventName\": \"payment.received\", \"runId\": \"...\", \"workflowId\": 42 }");
        sb.AppendLine();
        sb.AppendLine("  Resume validation (before 202 Accepted):");
        sb.AppendLine("    • runId must exist and belong to workflowId when workflowId is set");
        sb.AppendLine("    • run must be in AwaitingEvent state");
        sb.AppendLine("    • eventName must match the pending event on that run");
        sb.AppendLine("    • 404 when no match; 409 when state/event/workflow conflict");
        sb.AppendLine();
    }

    /// <summary>
    /// Fixed text: deduplication is described as keyed on correlationId within each workflowId.
    /// </summary>
    private static void AppendIdempotencyNote(StringBuilder sb)
    {
        sb.AppendLine("  Idempotency:");
        sb.AppendLine("    • correlationId deduplicates per workflowId");
        sb.AppendLine("    • omit correlationId to start a new run on every request");
        sb.AppendLine();
    }
}
