/*
 * Data shapes for previewing what an exported package or bundle will run. The preview holds
 * per-workflow trigger details, merged event and file-watch routes, warnings, URLs and an approval
 * flag. The two request bodies carry an optional dashboard port and ingress override, and the
 * bundle request also lists the workflow ids to include.
 */
namespace Dalsavik.Api.Services.Export;

using Dalsavik.Core.Events;

/// <summary>Preview of workflows that will run on package export.</summary>
public sealed class ExportIngressPreview
{
    public List<WorkflowIngressPreviewItem> Workflows { get; init; } = [];
    public List<EventRouteRule> EventRoutes { get; init; } = [];
    public List<FileWatchRoute> FileWatchRoutes { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    /// <summary>
    /// The initializer gives 9090 whenever the creator does not set a port.
    /// </summary>
    public int DashboardPort { get; init; } = 9090;
    public string EventUrl { get; init; } = string.Empty;
    public string SwaggerUrl { get; init; } = string.Empty;
    public string ResumeUrl { get; init; } = string.Empty;
    /// <summary>
    /// The only nullable text member, so a preview can omit the sample command while the URLs
    /// default to empty strings.
    /// </summary>
    public string? SampleCurl { get; init; }
    public bool RequiresApprovalSupport { get; init; }
}

public sealed class WorkflowIngressPreviewItem
{
    public int WorkflowId { get; init; }
    public string WorkflowName { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public List<string> TriggerNodeTypes { get; init; } = [];
    public bool HasBackgroundExecution { get; init; }
    public bool IsIngressOnly { get; init; }
}

public sealed class ExportIngressPreviewRequest
{
    /// <summary>
    /// Nullable, so a request can leave the port unset instead of sending zero.
    /// </summary>
    public int? DashboardPort { get; set; }
    public ExportIngressOptions? Ingress { get; set; }
}

public sealed class BundleExportIngressPreviewRequest
{
    public int[] WorkflowIds { get; set; } = [];
    public int? DashboardPort { get; set; }
    public ExportIngressOptions? Ingress { get; set; }
}
