using Dalsavik.Api.Data.Audit;
using Dalsavik.Api.Services.Export;
using Dalsavik.Core.Engine;
using Microsoft.AspNetCore.Mvc;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// The export action itself: manifest (promotes the workflow to Active, issues the agent token),
/// runtime binaries, plugins and connector modules, runtime appsettings, then the ZIP.
/// </summary>
public partial class ExportController
{
    private async Task<IActionResult> ExportWorkflowCore(int id, WorkflowExportRequest request)
    {
        var ct = HttpContext.RequestAborted;
        if (!TryParseOs(request.Os ?? "windows", out var os))
            return BadRequest(new { error = $"Unsupported target OS '{request.Os}'." });
        var arch = ExportPlatformHelper.ParseArchitecture(request.Arch);

        var cloudDenied = EnsureCloudControlPlaneUrl(request);
        if (cloudDenied is not null) return cloudDenied;

        var monitoring = ExportMonitoringTargetHelper.Parse(request.MonitoringTarget);
        var binding = ExportBindingModeHelper.Parse(request.BindingMode);
        var bearer = BearerAuthHelper.TryExtractBearerToken(Request.Headers.Authorization.ToString());
        var session = bearer is null ? null : _sessions.GetSession(bearer);
        var exportedBy = session?.DisplayName ?? "anonymous";

        var controlPlaneUrl = request.ControlPlaneUrl;
        var agentToken = request.AgentToken;
        var agentTokenId = request.AgentTokenId;
        // Cloud monitoring without a pre-issued token: register the runtime instance with the cloud.
        if (monitoring == ExportMonitoringTarget.Cloud && string.IsNullOrWhiteSpace(agentToken))
        {
            var (provisioned, error) = await _cloudExport.ProvisionRuntimeInstanceAsync(
                controlPlaneUrl, request.CloudSessionToken ?? string.Empty,
                request.RuntimeName ?? $"workflow-{id}", id, ct);
            if (provisioned is null)
                return StatusCode(502, new { error = error ?? "Cloud provisioning failed." });
            controlPlaneUrl = provisioned.ControlPlaneUrl;
            agentToken = provisioned.AgentToken;
            agentTokenId = provisioned.TokenId;
        }

        ExportManifest manifest;
        string? binDir;
        try
        {
            manifest = await _exportService.BuildManifestAsync(
                id, exportedBy, request.WebhookPort, request.DashboardPort, controlPlaneUrl,
                agentToken, agentTokenId, request.RuntimeName, monitoring, request.Ingress, binding);
            binDir = await _exportService.EnsureRuntimeBinDirectoryAsync(os, arch, ct);
        }
        catch (KeyNotFoundException)
        {
            return NotFound(new { error = $"Workflow {id} not found." });
        }
        catch (InvalidOperationException ex)
        {
            _log.LogWarning(ex, "Export of workflow {Id} failed.", id);
            return BadRequest(new { error = ex.Message });
        }
        if (string.IsNullOrWhiteSpace(binDir))
            return StatusCode(503, new { error = "No runtime binaries are available for export (Export:RuntimeBinPath)." });

        if (monitoring == ExportMonitoringTarget.Cloud &&
            !string.IsNullOrWhiteSpace(request.CloudSessionToken) && !string.IsNullOrWhiteSpace(agentTokenId))
        {
            var uploadError = await _cloudExport.UploadExportedWorkflowGraphAsync(
                controlPlaneUrl, request.CloudSessionToken, agentTokenId,
                await _exportService.GetMaskedGraphJsonForCloudViewAsync(id), ct);
            if (uploadError is not null)
                _log.LogWarning("Cloud graph upload for workflow {Id} failed: {Error}", id, uploadError);
        }

        var includeApproval = ExportRuntimeAppsettingsResolver.ResolveIncludeApprovalSupport(
            request.IncludeApprovalSupport, manifest.Warnings);
        var appsettings = ExportRuntimeAppsettingsResolver.ResolveForManifest(
            _configuration, manifest, includeApproval, request.MemoryVaultOllamaMode, request.MemoryVaultOllamaUrl);
        var zip = await _packager.CreatePackageAsync(
            manifest, os, binDir, pluginDirectory: null,
            pluginDllPaths: _pluginCollector.CollectForManifest(manifest),
            runtimeAppsettings: appsettings,
            connectorModules: _moduleCollector.CollectForManifest(manifest));

        _auditLog.TryRecord(new AuditEvent
        {
            Action       = "WorkflowExported",
            UserId       = session?.UserId ?? "anonymous",
            UserRole     = session?.Role.ToString() ?? "anonymous",
            ResourceType = "Workflow",
            ResourceId   = id.ToString(),
            Detail       = $"os={os} arch={arch} monitoring={monitoring}",
        });
        zip.Position = 0;
        return File(zip, "application/zip", RuntimePackager.SuggestFileName(manifest, os));
    }
}
