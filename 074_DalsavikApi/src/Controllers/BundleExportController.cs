using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Api.Services.Export;
using Dalsavik.Core;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

// ────────────────────────────────────────────────────────────────────────────
// Models
// ────────────────────────────────────────────────────────────────────────────

public sealed class BundleExportRequest
{
    /// <summary>Target OS: <c>windows</c>, <c>linux</c>, or <c>macos</c>.</summary>
    public string? Os { get; set; }

    /// <summary>TCP port the runtime's Blazor dashboard will listen on.</summary>
    public int? DashboardPort { get; set; }

    /// <summary>
    /// Control-plane API origin for the runtime EXE to check in with and long-poll for
    /// remote commands. Normally auto-filled by the Export dialog from the cloud-connect
    /// state. Leave blank for a fully-offline, standalone export with no cloud link at all.
    /// </summary>
    public string? ControlPlaneUrl { get; set; }

    /// <summary>
    /// A pre-approved, scoped bearer token the runtime presents on every
    /// check-in/poll request —
    /// the Level 2 cloud-integrated path. Normally filled by the Export dialog from
    /// the cloud-connect state, alongside <see cref="ControlPlaneUrl"/>.
    /// </summary>
    public string? AgentToken { get; set; }

    /// <summary>Companion token id for <see cref="AgentToken"/>. Optional.</summary>
    public string? AgentTokenId { get; set; }

    /// <summary>
    /// The local authority user's current cloud session token — the session this
    /// export is being done under. Used to mint a fresh <see cref="AgentToken"/>
    /// when none was pre-minted (see <see cref="BundleExportController"/>).
    /// </summary>
    public string? CloudSessionToken { get; set; }

    /// <summary>
    /// The local authority's cloud connection URL — used to reach the cloud with
    /// <see cref="CloudSessionToken"/> when it isn't already known server-side.
    /// </summary>
    public string? CloudUrl { get; set; }

    /// <summary>Agent-only, approved Cloud, or approved Bridge when Cloud monitoring is included.</summary>
    public string? MonitoringTarget { get; set; }

    /// <summary>Account Sync, Account Owner, or Local Only (legacy -cloudbinding value).</summary>
    public string? BindingMode { get; set; }

    /// <summary>True when installing the export-approval supervisor for Cloud-governed startup.</summary>
    public bool? IncludeApprovalSupport { get; set; }

    public string? MemoryVaultOllamaMode { get; set; }

    public string? MemoryVaultOllamaUrl { get; set; }

    /// <summary>Target architecture hint: <c>x86</c>, <c>x64</c>, or <c>arm64</c>.</summary>
    public string? Arch { get; set; }

    /// <summary>Optional dashboard ingress plan: SSH, local proxy, or reverse proxy.</summary>
    public ExportIngressOptions? Ingress { get; set; }

    /// <summary>Explicit workflow ids to include.</summary>
    public int[] WorkflowIds { get; set; } = Array.Empty<int>();

    /// <summary>File-system-safe name for this bundle.</summary>
    public string BundleName { get; set; } = string.Empty;
}

// ────────────────────────────────────────────────────────────────────────────
// Controller
// ────────────────────────────────────────────────────────────────────────────

[ApiController]
[Route("api/workflows")]
public class BundleExportController : ControllerBase
{
    private readonly BundleExportService _bundleService;
    private readonly ExportIngressPreviewService _ingressPreview;
    private readonly WorkflowExportService _exportService;
    private readonly RuntimePackager _packager;
    private readonly ExportPluginCollector _pluginCollector;
    private readonly ExportConnectorModuleCollector _moduleCollector;
    private readonly CloudExportClient _cloudExport;
    private readonly Dalsavik.Core.Engine.IUserSessionService _sessions;
    private readonly SqliteAuditLog _auditLog;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<BundleExportController> _log;

    public BundleExportController(
        BundleExportService bundleService,
        ExportIngressPreviewService ingressPreview,
        WorkflowExportService exportService,
        RuntimePackager packager,
        ExportPluginCollector pluginCollector,
        ExportConnectorModuleCollector moduleCollector,
        CloudExportClient cloudExport,
        Dalsavik.Core.Engine.IUserSessionService sessions,
        SqliteAuditLog auditLog,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<BundleExportController> logger)
    {
        _bundleService = bundleService;
        _ingressPreview = ingressPreview;
        _exportService = exportService;
        _packager      = packager;
        _pluginCollector = pluginCollector;
        _moduleCollector = moduleCollector;
        _cloudExport   = cloudExport;
        _sessions      = sessions;
        _auditLog      = auditLog;
        _configuration = configuration;
        _log           = logger;
    }

    /// <summary>
    /// POST /api/workflows/export-bundle-ingress-preview
    /// Read-only preview of dashboard/SSH bind address and SAN rebuild advice.
    /// </summary>
    [HttpPost("export-bundle-ingress-preview")]
    public async Task<IActionResult> PreviewBundleExportIngress(
        [FromBody] BundleExportIngressPreviewRequest request)
    {
        // This endpoint is read-only and takes its own request type, not BundleExportRequest.
        var preview = await _ingressPreview.PreviewAsync(request.WorkflowIds, request.DashboardPort ?? 9090, request.Ingress);
        return Ok(preview);
    }

    /// <summary>
    /// POST /api/workflows/export-bundle
    /// Several workflows (at most 10) in one runtime package (bundle manifest schema 2.0).
    /// </summary>
    [HttpPost("export-bundle")]
    [Produces("application/zip", "application/json")]
    public async Task<IActionResult> ExportBundle([FromBody] BundleExportRequest request)
    {
        if (!TryParseOs(request.Os ?? "windows", out var os))
            return BadRequest(new { error = $"Unsupported target OS '{request.Os}'." });
        var cloudDenied = EnsureCloudControlPlaneUrl(request);
        if (cloudDenied is not null) return cloudDenied;

        var bearer = BearerAuthHelper.TryExtractBearerToken(Request.Headers.Authorization.ToString());
        var session = bearer is null ? null : _sessions.GetSession(bearer);
        BundleManifest bundle;
        string? binDir;
        try
        {
            bundle = await _bundleService.BuildBundleManifestAsync(
                request.WorkflowIds, request.BundleName, session?.DisplayName ?? "anonymous",
                request.DashboardPort ?? 9090, request.ControlPlaneUrl, request.AgentToken, request.AgentTokenId,
                ExportMonitoringTargetHelper.Parse(request.MonitoringTarget), request.Ingress,
                ExportBindingModeHelper.Parse(request.BindingMode));
            binDir = await _exportService.EnsureRuntimeBinDirectoryAsync(
                os, ExportPlatformHelper.ParseArchitecture(request.Arch), HttpContext.RequestAborted);
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { error = ex.Message });
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return BadRequest(new { error = ex.Message });
        }
        if (string.IsNullOrWhiteSpace(binDir))
            return StatusCode(503, new { error = "No runtime binaries are available for export (Export:RuntimeBinPath)." });

        var includeApproval = ExportRuntimeAppsettingsResolver.ResolveIncludeApprovalSupport(
            request.IncludeApprovalSupport, bundle.Workflows.SelectMany(w => w.Warnings));
        var appsettings = ExportRuntimeAppsettingsResolver.ResolveForBundle(
            _configuration, bundle, includeApproval, request.MemoryVaultOllamaMode, request.MemoryVaultOllamaUrl);
        var zip = await _packager.CreateBundlePackageAsync(
            bundle, os, binDir, pluginDirectory: null,
            pluginDllPaths: _pluginCollector.CollectForBundle(bundle),
            runtimeAppsettings: appsettings,
            connectorModules: _moduleCollector.CollectForBundle(bundle));

        _auditLog.TryRecord(new AuditEvent
        {
            Action       = "WorkflowBundleExported",
            UserId       = session?.UserId ?? "anonymous",
            UserRole     = session?.Role.ToString() ?? "anonymous",
            ResourceType = "Workflow",
            ResourceId   = string.Join(",", request.WorkflowIds),
            Detail       = $"os={os} bundle={request.BundleName}",
        });
        zip.Position = 0;
        return File(zip, "application/zip", RuntimePackager.SuggestBundleFileName(bundle, os));
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>Parses the target OS from a user-supplied string. Case-insensitive.</summary>
    private static bool TryParseOs(string raw, out ExportTargetOs result)
    {
        // ToLowerInvariant makes matching case- and culture-independent, and "win" and "osx" are
        // accepted as aliases. raw must not be null.
        return raw.ToLowerInvariant() switch
        {
            "windows" or "win" => Set(out result, ExportTargetOs.Windows),
            "linux"            => Set(out result, ExportTargetOs.Linux),
            "macos" or "osx"   => Set(out result, ExportTargetOs.MacOs),
            _                  => Set(out result, default) && false
        };
    }

    /// <summary>
    /// Returns true so the assignment can sit inside a switch arm as an expression.
    /// </summary>
    private static bool Set(out ExportTargetOs result, ExportTargetOs value)
    {
        result = value;
        return true;
    }

    /// <summary>
    /// Returns null to carry on, or a 400 result to send back. It fills in request.ControlPlaneUrl
    /// when it resolves one.
    /// </summary>
    private IActionResult? EnsureCloudControlPlaneUrl(BundleExportRequest request)
    {
        // Only Cloud monitoring needs a control-plane URL. Other targets leave the request
        // untouched.
        if (ExportMonitoringTargetHelper.Parse(request.MonitoringTarget) != ExportMonitoringTarget.Cloud)
            return null;

        // An explicit ControlPlaneUrl always wins and is not normalised here.
        if (!string.IsNullOrWhiteSpace(request.ControlPlaneUrl))
            return null;

        var bindingMode = ExportBindingModeHelper.Parse(request.BindingMode);
        // CloudUrl is trimmed and loses its trailing slashes before normalising, so a null or
        // blank value flows on as empty.
        var resolved = DalsavikPublicOrigin.NormalizeControlPlaneBase(
            request.CloudUrl?.Trim().TrimEnd('/'),
            null);

        // The catalogue cloud URL is tried only for LocalCloud binding, and before the general
        // fallbacks.
        if (string.IsNullOrWhiteSpace(resolved) && bindingMode == ExportBindingMode.LocalCloud)
            resolved = ExportBindingModeHelper.ResolveCatalogCloudUrl(_configuration);

        // The auth base URL is preferred, and the monitoring URL is used only when it is null.
        if (string.IsNullOrWhiteSpace(resolved))
            resolved = CloudUrlResolver.ResolveAuthBaseUrl(_configuration)
                ?? CloudUrlResolver.ResolveMonitoringUrl(_configuration);

        // If every source is empty, the export is refused with 400 rather than built without a
        // control plane.
        if (string.IsNullOrWhiteSpace(resolved))
            return new BadRequestObjectResult(new
            {
                error = "Cloud monitoring requires CloudUrl or ControlPlaneUrl in the export request."
            });

        // Written back so later steps see the resolved URL as if the caller had sent it.
        request.ControlPlaneUrl = resolved;
        return null;
    }
}
