using Dalsavik.Api.Data.Audit;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Api.Services.Export;
using Dalsavik.Core;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Microsoft.AspNetCore.Mvc;
using IOPath = System.IO.Path;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Exports a saved (or designer) workflow as a self-contained runtime package
/// (ZIP) that runs on another machine without the Designer: compile the bundle
/// with the local toolchain, pick an OS + arch to build, and download.
/// </summary>
[ApiController]
[Route("api/workflows")]
public partial class ExportController : ControllerBase
{
    private readonly WorkflowExportService _exportService;
    private readonly ExportIngressPreviewService _ingressPreview;
    private readonly IWorkflowRepository _workflows;
    private readonly RuntimePackager _packager;
    private readonly ExportPluginCollector _pluginCollector;
    private readonly ExportConnectorModuleCollector _moduleCollector;
    private readonly CloudExportClient _cloudExport;
    private readonly IUserSessionService _sessions;
    private readonly SqliteAuditLog _auditLog;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILogger<ExportController> _log;

    public ExportController(
        WorkflowExportService exportService,
        ExportIngressPreviewService ingressPreview,
        IWorkflowRepository workflows,
        RuntimePackager packager,
        ExportPluginCollector pluginCollector,
        ExportConnectorModuleCollector moduleCollector,
        CloudExportClient cloudExport,
        IUserSessionService sessions,
        SqliteAuditLog auditLog,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<ExportController> logger)
    {
        _exportService = exportService;
        _ingressPreview = ingressPreview;
        _workflows = workflows;
        _packager = packager;
        _pluginCollector = pluginCollector;
        _moduleCollector = moduleCollector;
        _cloudExport = cloudExport;
        _sessions = sessions;
        _auditLog = auditLog;
        _configuration = configuration;
        _log = logger;
    }

    /// <summary>
    /// The query defaults match the body defaults, except that Arch and MonitoringTarget are filled
    /// in here. Ingress, binding mode, cloud session and approval options cannot be set through
    /// GET; use POST for those.
    /// </summary>
    [HttpGet("{id:int}/export")]
    [Produces("application/zip", "application/json")]
    public Task<IActionResult> ExportWorkflowGet(
        int id,
        [FromQuery] string os = "windows",
        [FromQuery] int webhookPort = 8765,
        [FromQuery] int dashboardPort = 9090,
        [FromQuery] string? controlPlaneUrl = null,
        [FromQuery] string? agentToken = null,
        [FromQuery] string? runtimeName = null,
        [FromQuery] string arch = "x64",
        [FromQuery] string monitoringTarget = "onprem")
        => ExportWorkflowCore(id, new WorkflowExportRequest
        {
            Os = os,
            WebhookPort = webhookPort,
            DashboardPort = dashboardPort,
            ControlPlaneUrl = controlPlaneUrl,
            AgentToken = agentToken,
            RuntimeName = runtimeName,
            Arch = arch,
            MonitoringTarget = monitoringTarget
        });

    [HttpPost("{id:int}/export")]
    [Produces("application/zip", "application/json")]
    public Task<IActionResult> ExportWorkflowPost(
        int id,
        [FromBody] WorkflowExportRequest request)
        => ExportWorkflowCore(id, request);

    [HttpPost("{id:int}/export-ingress-preview")]
    public async Task<IActionResult> PreviewExportIngress(int id, [FromBody] ExportIngressPreviewRequest request)
    {
        // A missing dashboard port falls back to 9090, the same default the export uses.
        var preview = await _ingressPreview.PreviewSingleAsync(id, request.DashboardPort ?? 9090, request.Ingress);
        return Ok(preview);
    }

    [HttpGet("{id:int}/export-ingress-config")]
    public async Task<IActionResult> GetExportIngressConfig(int id)
    {
        var workflow = await _workflows.GetByIdAsync(id);
        if (workflow is null)
        {
            return NotFound();
        }

        var options = ExportIngressConfigSerializer.TryParse(workflow.ExportIngressConfigJson);
        return Ok(options);
    }

    [HttpPut("{id:int}/export-ingress-config")]
    public async Task<IActionResult> PutExportIngressConfig(int id, [FromBody] ExportIngressOptions body)
    {
        var workflow = await _workflows.GetByIdAsync(id);
        if (workflow is null)
        {
            return NotFound();
        }

        // The stored JSON comes from the request body, and that body is echoed back without
        // re-reading what was persisted.
        await _workflows.SetExportIngressConfigAsync(id, ExportIngressConfigSerializer.Serialize(body));
        return Ok(body);
    }

    /// <summary>
    /// Matching is case-insensitive and accepts "win" and "osx" as aliases. Any other value yields
    /// false with result set to default, so callers must check the return value before using
    /// result.
    /// </summary>
    private static bool TryParseOs(string raw, out ExportTargetOs result) => raw.ToLowerInvariant() switch
    {
        "windows" or "win" => Set(out result, ExportTargetOs.Windows),
        "linux" => Set(out result, ExportTargetOs.Linux),
        "macos" or "osx" => Set(out result, ExportTargetOs.MacOs),
        _ => (result = default, false).Item2
    };

    /// <summary>
    /// Lets the switch arms in TryParseOs assign the out value and produce true in a single
    /// expression.
    /// </summary>
    private static bool Set(out ExportTargetOs field, ExportTargetOs value)
    {
        field = value;
        return true;
    }

    /// <summary>
    /// Returns null when the export may go ahead and a 400 result when it must stop. It is a no-op
    /// unless the monitoring target is Cloud, and a ControlPlaneUrl set by the caller always wins.
    /// On success it writes the resolved origin back into request.ControlPlaneUrl, so the caller
    /// has to use the same request instance afterwards.
    /// </summary>
    private IActionResult? EnsureCloudControlPlaneUrl(WorkflowExportRequest request)
    {
        if (ExportMonitoringTargetHelper.Parse(request.MonitoringTarget) !=
            ExportMonitoringTarget.Cloud)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(request.ControlPlaneUrl))
        {
            return null;
        }

        var bindingMode = ExportBindingModeHelper.Parse(request.BindingMode);
        // CloudUrl is trimmed and loses any trailing slashes before normalization, so " origin/ "
        // and "origin" resolve to the same base.
        var candidate = DalsavikPublicOrigin.NormalizeControlPlaneBase(
            request.CloudUrl?.Trim().TrimEnd('/'));

        // The configured catalog cloud URL is only considered in Bound mode; Bundled exports skip
        // straight to the general auth and monitoring settings.
        if (string.IsNullOrWhiteSpace(candidate) && bindingMode == ExportBindingMode.Bound)
        {
            candidate = ExportBindingModeHelper.ResolveCatalogCloudUrl(_configuration);
        }

        if (string.IsNullOrWhiteSpace(candidate))
        {
            // The auth base URL is preferred over the monitoring URL when both are configured.
            candidate = CloudUrlResolver.ResolveAuthBaseUrl(_configuration) ??
                        CloudUrlResolver.ResolveMonitoringUrl(_configuration);
        }

        // Every source has come up empty, so cloud monitoring cannot be packaged and the request
        // is rejected rather than exported without a control plane.
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return BadRequest(new
            {
                error =
                    "Cloud monitoring requires CloudUrl or ControlPlaneUrl in the export request."
            });
        }

        request.ControlPlaneUrl = candidate;
        return null;
    }
}

public sealed class WorkflowExportRequest
{
    /// <summary>
    /// "windows", "linux", or "macos".
    /// </summary>
    public string Os { get; set; } = "windows";

    /// <summary>
    /// Port the exported EXE listens on. Webhook Received / RESTful triggers
    /// POST to <c>http://&lt;runtime-host&gt;:&lt;WebhookPort&gt;/&lt;route&gt;</c>.
    /// </summary>
    public int WebhookPort { get; set; } = 8765;

    /// <summary>Port the runtime listens on for monitoring dashboard binary stream and status API.</summary>
    public int DashboardPort { get; set; } = 9090;

    /// <summary>
    /// Control plane origin for cloud monitoring (emailed login, agent registry, telemetry).
    /// Usually the vendor's control plane, not a customer API URL.
    /// </summary>
    public string? ControlPlaneUrl { get; set; }

    /// <summary>
    /// Pre-issued per-agent JWT (ES256, cnf.kid+jti bound to this exported workflow).
    /// Required for cloud monitoring — emailed login tokens cannot collect telemetry.
    /// </summary>
    public string? AgentToken { get; set; }

    /// <summary>
    /// Opaque id for the agent token (SHA-256 hash of JWT when omitted). Runtime JWT must support revoke/cnf/aud.
    /// </summary>
    public string? AgentTokenId { get; set; }

    /// <summary>
    /// Bearer session JWT (emailed login) for authenticating <c>POST /api/v1/agents</c> at export time.
    /// </summary>
    public string? CloudSessionToken { get; set; }

    /// <summary>Cloud control plane URL for export publish when omitted.</summary>
    public string? CloudUrl { get; set; }

    /// <summary>Hostname or label shown when this runtime is registered with the control plane.</summary>
    public string? RuntimeName { get; set; }

    /// <summary>"x64" or "arm64".</summary>
    public string? Arch { get; set; }

    /// <summary>"onprem" or "cloud". Cloud requires control plane credentials and license features.</summary>
    public string? MonitoringTarget { get; set; }

    /// <summary>"bound" or "bundled".</summary>
    public string? BindingMode { get; set; }

    public ExportIngressOptions? Ingress { get; set; }

    /// <summary>Include Approval Required human-task support (HTTP API + package helpers). Null uses the workflow setting.</summary>
    public bool? IncludeApprovalSupport { get; set; }

    /// <summary>Memory Vault Ollama mode: <c>externaldocker</c> | <c>useremote</c>. Null uses the workflow setting.</summary>
    public string? MemoryVaultOllamaMode { get; set; }

    /// <summary>Remote Ollama base URL when mode is <c>useremote</c> (e.g. http://host:11434).</summary>
    public string? MemoryVaultOllamaUrl { get; set; }
}
