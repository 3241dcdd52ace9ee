/*
 * Assembles one runtime bundle manifest from several saved workflows. Each unique workflow id is
 * exported through WorkflowExportService and copied with its own webhook path prefix and no
 * per-workflow agent token. The copies are then checked for shared webhook tokens, and their
 * devices and warnings are merged. Next the method picks the bundle's control plane URL and its
 * single agent token from the monitoring target and binding mode, and derives the MQTT and Z-Wave
 * endpoints from that URL. Finally it resolves ingress routes from the request's ingress options,
 * or from the saved workflow rows when those options are empty.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Builds a <see cref="BundleManifest"/> by exporting up to 10 workflows plus
/// deduplicating and merging all referenced device connectors.
///
/// ── Connector Deduplication ────────────────────────────────────────────────
///   Device configs are keyed on <c>deviceInstanceId</c>. If the same device
///   instance appears in multiple workflows, exactly one config block is
///   included in the bundle; the first encountered config wins.
///
/// ── Bundle Limits ──────────────────────────────────────────────────────────
///   Maximum 10 workflows per bundle.
///   Warning threshold: >5 workflows.
/// </summary>
public sealed class BundleExportService
{
    /// <summary>
    /// Injected collaborators. The repository is read only for saved ingress settings, and the
    /// token store only when a bundle token has to be issued. Configuration supplies the control
    /// plane, public base URL, broker port and Z-Wave port settings.
    /// </summary>
    private readonly WorkflowExportService _exportService;
    private readonly IWorkflowRepository _workflows;
    private readonly IAgentTokenStore _agentTokens;
    private readonly IConfiguration _config;
    private readonly ILogger<BundleExportService> _log;

    public BundleExportService(
        WorkflowExportService exportService,
        IWorkflowRepository workflows,
        IAgentTokenStore agentTokens,
        IConfiguration config,
        ILogger<BundleExportService> log)
    {
        _exportService = exportService;
        _workflows     = workflows;
        _agentTokens   = agentTokens;
        _config        = config;
        _log           = log;
    }

    /// <summary>
    /// Builds a runtime bundle manifest for one or more workflows.
    ///
    /// <para>
    /// <paramref name="monitoringTarget"/> and <paramref name="agentTokenOverride"/>
    /// control whether the bundle reports to the locally resolved control plane or to
    /// the user's cloud account (<see cref="ExportMonitoringTarget.Cloud"/>, pre-issued token).
    /// </para>
    /// </summary>
    public async Task<BundleManifest> BuildBundleManifestAsync(
        int[] workflowIds,
        string bundleName,
        string? exportedBy,
        int dashboardPort = 9090,
        string? controlPlaneUrlOverride = null,
        string? agentTokenOverride = null,
        string? agentTokenIdOverride = null,
        ExportMonitoringTarget monitoringTarget = ExportMonitoringTarget.OnPrem,
        ExportIngressOptions? ingress = null,
        ExportBindingMode bindingMode = ExportBindingMode.UserOwned)
    {
        // Catalog-claimable bundles are refused unless the catalog publisher flag is enabled. This
        // check runs first, so a refused request exports nothing and issues no token.
        if (bindingMode == ExportBindingMode.CatalogClaimable &&
            !ExportBindingModeHelper.IsCatalogPublisherEnabled(_config))
        {
            throw new InvalidOperationException(
                "Catalog export is disabled. Enable Export:CatalogPublisher:Enabled in appsettings.Development.json (local Studio only — never shipped in installers).");
        }

        // A null or empty id array is rejected before any export work starts.
        if (workflowIds is null || workflowIds.Length == 0)
            throw new ArgumentException("At least one workflow ID is required.");

        // The limit counts the raw ids before de-duplication. Eleven copies of id 4 are rejected
        // even though they name only one workflow.
        if (workflowIds.Length > BundleManifest.MaxWorkflows)
            throw new ArgumentException(
                $"Bundle exceeds the maximum of {BundleManifest.MaxWorkflows} workflows. " +
                $"Requested: {workflowIds.Length}.");

        // For example, [3, 3, 7] becomes [3, 7], and the warning below is logged because the
        // lengths differ.
        var uniqueIds = workflowIds.Distinct().ToArray();

        if (uniqueIds.Length != workflowIds.Length)
            _log.LogWarning("Duplicate workflow IDs in bundle request — de-duplicated.");

        // The threshold uses the distinct count: six distinct ids log this warning, five do not.
        if (uniqueIds.Length > BundleManifest.WarnThreshold)
            _log.LogWarning(
                "Bundle contains {Count} workflows (threshold={Threshold}). " +
                "Large bundles may increase resource usage on the target machine.",
                uniqueIds.Length, BundleManifest.WarnThreshold);

        // ── Export each workflow individually ─────────────────────────────────
        var manifests = new List<ExportManifest>(uniqueIds.Length);

        foreach (var id in uniqueIds)
        {
            // Workflows are exported one after another, all with the same port, override,
            // monitoring and binding arguments. Ingress options are not passed here; they are
            // resolved for the whole bundle further down.
            var m = await _exportService.BuildManifestAsync(
                id, exportedBy,
                dashboardPort: dashboardPort,
                controlPlaneUrlOverride: controlPlaneUrlOverride,
                agentTokenOverride: agentTokenOverride,
                agentTokenIdOverride: agentTokenIdOverride,
                monitoringTarget: monitoringTarget,
                bindingMode: bindingMode);

            // Assign definition-specific webhook paths
            var manifest = new ExportManifest
            {
                WorkflowId         = m.WorkflowId,
                WorkflowName       = m.WorkflowName,
                WorkflowVersion    = m.WorkflowVersion,
                ExportedAt         = m.ExportedAt,
                ExportedBy         = m.ExportedBy,
                GraphJson          = m.GraphJson,
                ExecutionPolicyJson = m.ExecutionPolicyJson,
                TriggerConfigJson  = m.TriggerConfigJson,
                ScheduleJson       = m.ScheduleJson,
                WebhookPort        = m.WebhookPort,
                DashboardPort      = m.DashboardPort,
                WebhookPathPrefix  = $"/webhook/{id}",
                ChildWorkflowGraphs = m.ChildWorkflowGraphs,
                Devices            = m.Devices,
                Variables          = m.Variables,
                ControlPlaneUrl    = m.ControlPlaneUrl,
                MonitoringTarget   = m.MonitoringTarget,
                AgentToken         = null,
                BindingMode        = m.BindingMode,
                PackageId          = m.PackageId,
                Warnings           = m.Warnings,
                MqttBrokerHost     = m.MqttBrokerHost,
                MqttBrokerPort     = m.MqttBrokerPort,
                ZWaveApiUrl        = m.ZWaveApiUrl,
            };

            // The copy differs from the export in two fields. WebhookPathPrefix becomes
            // "/webhook/{id}", so id 7 gives "/webhook/7" and workflows in one bundle get distinct
            // paths. AgentToken is null because the bundle carries one token for all of its
            // workflows.
            manifests.Add(manifest);
        }

        // Throws on any webhook token shared between workflows. It runs before devices are merged
        // and before any bundle token is issued.
        DetectWebhookTokenConflicts(manifests);

        // ── Collect and deduplicate shared devices ────────────────────────────
        var sharedDevices = manifests
            .SelectMany(m => m.Devices)
            .GroupBy(d => d.DeviceInstanceId)
            .Select(g => g.First())
            .ToList();

        // ── Merge all per-workflow warnings (prefixed with workflow name) ──────
        var warnings = manifests
            .SelectMany(m => m.Warnings.Select(w => $"[{m.WorkflowName}] {w}"))
            .ToList();

        // ── Issue one agent JWT covering all workflows in the bundle ─────────────
        // Cloud mode: use the pre-issued token from the request (server-to-server exchange).
        // Otherwise: use the override token if given, else issue a token for this bundle.
        string? agentToken   = null;
        string? agentTokenId = null;
        // A fresh id is generated on every call. It becomes the manifest's BundleId and is also
        // the id passed to IssueToken, which ties any issued token to this bundle.
        var bundleId = Guid.NewGuid().ToString("N");

        string controlPlaneUrl;

        // Cloud mode takes its URL and token only from the request. A blank token override becomes
        // null here, so the issuance branch below still issues a token.
        if (monitoringTarget == ExportMonitoringTarget.Cloud)
        {
            // Cloud mode has no fallback to the locally resolved URL, so a blank override is an
            // error.
            if (string.IsNullOrWhiteSpace(controlPlaneUrlOverride))
                throw new InvalidOperationException(
                    "Cloud monitoring requires a control plane URL. Set CloudUrl in the export dialog before exporting.");

            // Surrounding whitespace and any trailing slashes are removed before normalization.
            controlPlaneUrl = controlPlaneUrlOverride.Trim().TrimEnd('/');
            agentToken      = string.IsNullOrWhiteSpace(agentTokenOverride) ? null : agentTokenOverride;
            agentTokenId    = agentTokenIdOverride;
        }
        else
        {
            // Non-cloud modes ignore controlPlaneUrlOverride and use the configured or
            // auto-detected URL. The log line only notes when that URL was not set explicitly.
            controlPlaneUrl = ControlPlaneUrlResolver.Resolve(_config);
            if (!ControlPlaneUrlResolver.IsExplicitlyConfigured(_config))
                _log.LogInformation(
                    "Runtime:ControlPlaneUrl not set — using auto-detected control plane URL '{Url}' for bundle export.",
                    controlPlaneUrl);

            // A non-blank token override is used together with its id. Otherwise both stay null
            // and a token is issued below.
            if (!string.IsNullOrWhiteSpace(agentTokenOverride))
            {
                agentToken   = agentTokenOverride;
                agentTokenId = agentTokenIdOverride;
            }
        }

        // The URL is normalized against Authentication:PublicBaseUrl, or Cloud:BaseUrl when that
        // is absent. A null result keeps the URL unchanged.
        controlPlaneUrl = Dalsavik.Core.DalsavikPublicOrigin.NormalizeControlPlaneBase(
                              controlPlaneUrl,
                              _config["Authentication:PublicBaseUrl"] ?? _config["Cloud:BaseUrl"])
                          ?? controlPlaneUrl;

        // Catalog mode discards every token, including a request override. The explanatory warning
        // lands after the prefixed per-workflow warnings.
        if (bindingMode == ExportBindingMode.CatalogClaimable)
        {
            agentToken = null;
            agentTokenId = null;
            warnings.Add("CATALOG: Bundle has no owner agent token. Recipients pair at /pair with their own cloud account.");
            _log.LogInformation(
                "Catalog claimable bundle '{Name}' — no owner AgentToken.",
                bundleName);
        }
        else if (string.IsNullOrWhiteSpace(agentToken))
        {
            (agentTokenId, agentToken) = _agentTokens.IssueToken(bundleId: bundleId);
            // Reached in non-catalog modes whenever no non-blank token came from the request. Only
            // the token id is logged, never the token itself.
            _log.LogInformation(
                "Issued ingress agent token for bundle {BundleId} (tokenId={TokenId}).",
                bundleId, agentTokenId);
        }

        // Catalog bundles get their own package id, separate from the bundle id. Other modes leave
        // it null.
        var packageId = bindingMode == ExportBindingMode.CatalogClaimable
            ? Guid.NewGuid().ToString("N")
            : null;

        // ── Broker host — derived from control plane URL ────────
        string? mqttBrokerHost = null;
        // The broker host is the host part of the final control plane URL. A relative or
        // unparsable URL leaves it null, which also suppresses the Z-Wave URL.
        if (!string.IsNullOrWhiteSpace(controlPlaneUrl)
            && Uri.TryCreate(controlPlaneUrl, UriKind.Absolute, out var cpUri))
        {
            mqttBrokerHost = cpUri.Host;
        }

        // ── Z-Wave API URL — derived from broker host + configured port ────────
        string? zwaveApiUrl = null;
        if (sharedDevices.Any(d => d.ConnectorId.Equals("zwave", StringComparison.OrdinalIgnoreCase))
            && !string.IsNullOrWhiteSpace(mqttBrokerHost))
        {
            var apiPort = _config.GetValue("ZWave:ApiPort", 8091);
            zwaveApiUrl = $"http://{mqttBrokerHost}:{apiPort}";
        }

        // ── Ingress warnings (per-workflow manifests are the immutable runtime unit) ──
        var ingressWarnings = IngressRouteBuilder.BuildIngressExportWarnings(manifests);
        // Ingress warnings are appended last and carry no workflow-name prefix.
        warnings.AddRange(ingressWarnings);

        ExportIngressOptions? savedIngress = null;
        // Saved ingress settings are loaded only when the request supplied none. Every workflow
        // row is read again, and a missing row throws KeyNotFoundException.
        if (ExportIngressConfigSerializer.IsEmpty(ingress))
        {
            var workflowRows = new List<SavedWorkflow>(uniqueIds.Length);
            foreach (var id in uniqueIds)
            {
                var row = await _workflows.GetByIdAsync(id)
                    ?? throw new KeyNotFoundException($"Workflow {id} not found.");
                workflowRows.Add(row);
            }

            savedIngress = ExportIngressConfigSerializer.MergeFromWorkflows(workflowRows);
        }

        // Request options and saved options are combined. If the result is null, the route
        // resolvers receive null rule lists.
        var effectiveIngress = ExportIngressConfigSerializer.CoalesceWithSaved(ingress, savedIngress);

        var eventRoutes = IngressRouteBuilder.ResolveEventRoutes(
            manifests,
            effectiveIngress?.EventRoutes);
        var fileWatchRoutes = IngressRouteBuilder.ResolveFileWatchRoutes(
            manifests,
            effectiveIngress?.FileWatchRoutes);

        // ExportedAt is taken now rather than from the per-workflow exports. The MQTT port comes
        // from Zigbee2Mqtt:MqttPort, defaulting to 1883, even when no broker host was derived.
        var bundleManifest = new BundleManifest
        {
            BundleId = bundleId,
            BundleName = bundleName,
            ExportedAt = DateTime.UtcNow,
            ExportedBy = exportedBy,
            Workflows = manifests,
            SharedDevices = sharedDevices,
            DashboardPort = dashboardPort,
            AgentToken = agentToken,
            AgentTokenId = agentTokenId,
            BindingMode = ExportBindingModeHelper.ToManifestValue(bindingMode),
            PackageId = packageId,
            ControlPlaneUrl = controlPlaneUrl,
            MonitoringTarget = ExportMonitoringTargetHelper.ToManifestValue(monitoringTarget),
            Warnings = warnings,
            MqttBrokerHost = mqttBrokerHost,
            MqttBrokerPort = _config.GetValue("Zigbee2Mqtt:MqttPort", 1883),
            ZWaveApiUrl = zwaveApiUrl,
            EventRoutes = eventRoutes,
            FileWatchRoutes = fileWatchRoutes,
        };

        // The count logged is the number of distinct workflows, not the number of ids requested.
        _log.LogInformation(
            "Bundle manifest '{Name}' built with {Count} workflow(s) by '{By}'. BundleId={Id}",
            bundleName, manifests.Count, exportedBy, bundleManifest.BundleId);

        return bundleManifest;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Webhook token conflict detection
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Scans all workflow manifests for duplicate webhook tokens.
    /// Throws if two or more workflows share the same token value.
    /// Only checks workflows whose TriggerConfigJson uses the WebhookTrigger typeId.
    /// </summary>
    private void DetectWebhookTokenConflicts(List<ExportManifest> manifests)
    {
        // Maps each token to the names of the workflows using it, in manifest order. Keys use the
        // default ordinal comparer, so tokens differing only in case do not conflict.
        var tokenMap = new Dictionary<string, List<string>>();

        foreach (var m in manifests)
        {
            // Workflows without a trigger config take no part in the check.
            if (string.IsNullOrWhiteSpace(m.TriggerConfigJson)) continue;

            try
            {
                // A parse failure is caught below and skips only that workflow.
                var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(
                    m.TriggerConfigJson);

                // The typeId must equal "WebhookTrigger" exactly. Only a string at config.token is
                // considered.
                if (!doc.TryGetProperty("typeId", out var typeId)
                    || typeId.GetString() != "WebhookTrigger") continue;

                if (!doc.TryGetProperty("config", out var config))
                    continue;

                if (!config.TryGetProperty("token", out var tokenEl))
                    continue;

                var token = tokenEl.GetString();
                if (string.IsNullOrWhiteSpace(token))
                    continue;

                if (!tokenMap.TryGetValue(token, out var list))
                {
                    list = new List<string>();
                    tokenMap[token] = list;
                }
                list.Add(m.WorkflowName);
            }
            catch (System.Text.Json.JsonException ex)
            {
                // Logged at debug level only, so a malformed trigger neither fails the export nor
                // counts toward a conflict.
                _log.LogDebug(ex,
                    "[BundleExportService] Malformed trigger config for workflow '{Name}' — skipping token check.",
                    m.WorkflowName);
            }
        }

        // Example: workflows A and B both using token t produce "token 't' used by: A, B". Several
        // conflicts are joined with "; " into one exception.
        var conflicts = tokenMap.Where(kv => kv.Value.Count > 1).ToList();
        if (conflicts.Count > 0)
        {
            var details = string.Join("; ", conflicts.Select(
                c => $"token '{c.Key}' used by: {string.Join(", ", c.Value)}"));

            throw new InvalidOperationException(
                $"Webhook token conflict detected in bundle. Each workflow must use a unique webhook token. Conflicts: {details}");
        }
    }
}
