/*
 * Turns a stored workflow into an export manifest for a runtime agent. It also masks secrets in
 * the graph for the cloud Studio view and locates or publishes runtime binaries.
 * BuildManifestAsync first promotes the workflow to active and loads and decrypts its graph. It
 * then recursively gathers decrypted sub-workflow graphs and scans every graph for referenced
 * devices, infrastructure warnings and dashboard settings, and loads workflow and global
 * variables. Next it resolves the control plane URL and agent token by monitoring target and
 * binding mode, derives the MQTT and Z-Wave endpoints from that URL, and patches localhost broker
 * hosts in the graphs. Every graph scan here reads the same JSON shape, a root "nodes" array whose
 * entries carry a "data" object with "nodeType", "settings" or "deviceInstanceId".
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Events;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Builds <see cref="ExportManifest"/> from a workflow + schedule + devices.
/// </summary>
public sealed class WorkflowExportService
{
    /// <summary>
    /// Read for the root graph and again for every child id found while walking sub-workflow nodes.
    /// </summary>
    private readonly IWorkflowRepository _workflows;
    private readonly Dalsavik.Core.Engine.IWorkflowScheduleStore _schedules;
    /// <summary>
    /// Decrypts stored graphs for export and masks them for the browser view; each decrypted graph
    /// is then checked by EnsureGraphSecretsDecrypted.
    /// </summary>
    private readonly IWorkflowSecretService _secrets;
    /// <summary>
    /// Issues a workflow-scoped token only when a user-owned export arrives without an agent token.
    /// </summary>
    private readonly Dalsavik.Core.Engine.IAgentTokenStore _agentTokens;
    /// <summary>
    /// Resolves device instance ids found in graph nodes; ids it cannot resolve are left out of the
    /// manifest.
    /// </summary>
    private readonly Dalsavik.Core.Engine.IDeviceInstanceRegistry _devices;
    private readonly Dalsavik.Core.Persistence.IVariableStore _variables;
    /// <summary>
    /// Supplies the catalog publisher switch, control plane and public base URLs, Z-Wave and MQTT
    /// ports, and the runtime-bin path.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    /// <summary>
    /// Passed to the dashboard schema builder and the approval-gated node scan, which need node
    /// metadata beyond the graph JSON.
    /// </summary>
    private readonly Dalsavik.Core.Engine.INodeRegistry _registry;
    private readonly ILogger<WorkflowExportService> _log;
    /// <summary>
    /// Performs the actual runtime binary publish and lookup; this service only forwards to it or
    /// falls back to fixed directories.
    /// </summary>
    private readonly RuntimeBinaryPublisher _runtimePublisher;
    /// <summary>
    /// Called at the start of every manifest build, before the workflow is loaded.
    /// </summary>
    private readonly WorkflowExportLifecyclePromoter _lifecyclePromoter;
    /// <summary>
    /// Started from the root graph only, before child graphs are collected.
    /// </summary>
    private readonly Zigbee.ZigbeeHubEnsureService _zigbeeHub;

    public WorkflowExportService(
        IWorkflowRepository            workflows,
        Dalsavik.Core.Engine.IWorkflowScheduleStore schedules,
        IWorkflowSecretService         secrets,
        Dalsavik.Core.Engine.IAgentTokenStore agentTokens,
        Dalsavik.Core.Engine.IDeviceInstanceRegistry devices,
        Dalsavik.Core.Persistence.IVariableStore     variables,
        Microsoft.Extensions.Configuration.IConfiguration config,
        Dalsavik.Core.Engine.INodeRegistry           registry,
        RuntimeBinaryPublisher         runtimePublisher,
        WorkflowExportLifecyclePromoter lifecyclePromoter,
        Zigbee.ZigbeeHubEnsureService  zigbeeHub,
        ILogger<WorkflowExportService> log)
    {
        // Dependencies are stored as given, with no null checks.
        _workflows = workflows;
        _schedules = schedules;
        _secrets   = secrets;
        _agentTokens = agentTokens;
        _devices   = devices;
        _variables = variables;
        _config    = config;
        _registry  = registry;
        _runtimePublisher = runtimePublisher;
        _lifecyclePromoter = lifecyclePromoter;
        _zigbeeHub = zigbeeHub;
        _log       = log;
    }

    /// <summary>
    /// Masks credential-typed secret fields for the cloud Studio UI.
    /// Secrets are never sent to the browser; export and runtime still receive decrypted graphs.
    /// </summary>
    public async Task<string> GetMaskedGraphJsonForCloudViewAsync(int workflowId)
    {
        // A missing workflow raises KeyNotFoundException rather than returning an empty graph.
        var wf = await _workflows.GetByIdAsync(workflowId)
            ?? throw new KeyNotFoundException($"Workflow {workflowId} not found.");
        // Masks the stored graph as loaded, without decrypting it first.
        return _secrets.MaskSecrets(wf.GraphJson);
    }

    /// <summary>
    /// Retrieves the workflow, schedule, and device registry state required to build an export manifest.
    /// When no agent token is supplied and the binding mode is not catalog-claimable, issues a
    /// workflow-scoped agent token so the exported bundle stays bound to this workflow.
    /// </summary>
    public async Task<ExportManifest> BuildManifestAsync(
        int    workflowId,
        string exportedBy,
        int    webhookPort      = 8765,
        int    dashboardPort    = 9090,
        string? controlPlaneUrlOverride = null,
        string? agentTokenOverride = null,
        string? agentTokenIdOverride = null,
        string? exportNameOverride = null,
        ExportMonitoringTarget monitoringTarget = ExportMonitoringTarget.OnPrem,
        ExportIngressOptions? ingress = null,
        ExportBindingMode bindingMode = ExportBindingMode.UserOwned)
    {
        // This check runs before the lifecycle promotion, the hub start and any token issue, so a
        // rejected catalog export leaves no state changed.
        if (bindingMode == ExportBindingMode.CatalogClaimable &&
            !ExportBindingModeHelper.IsCatalogPublisherEnabled(_config))
        {
            throw new InvalidOperationException(
                "Catalog export is disabled. Enable Export:CatalogPublisher:Enabled in appsettings.Development.json (local Studio only — never shipped in installers).");
        }

        // Runs before the workflow is read, so the load below sees the workflow after promotion.
        await _lifecyclePromoter.EnsureActiveForExportAsync(workflowId, exportedBy);

        // Loaded after promotion, so a missing workflow is reported only once the promoter has
        // already been invoked with this id.
        var wf = await _workflows.GetByIdAsync(workflowId)
            ?? throw new KeyNotFoundException($"Workflow {workflowId} not found.");

        // Ensure Zigbee hub is running if graph uses Zigbee nodes
        _zigbeeHub.EnsureStartedForGraph(wf.GraphJson);

        // The export carries plaintext credentials; the audit on the next line throws if any field
        // still looks encrypted, which stops the export before schedule, children or tokens are
        // touched.
        var decryptedGraph = _secrets.DecryptSecrets(wf.GraphJson);
        EnsureGraphSecretsDecrypted(decryptedGraph, wf.Name);
        // A null schedule is allowed and yields a null ScheduleJson in the manifest.
        var schedule = await _schedules.GetByWorkflowIdAsync(workflowId);

        // Serialized with camelCase names and no indentation, the same options used for the
        // dashboard schema below.
        var scheduleJson = schedule is not null
            ? JsonSerializer.Serialize(schedule, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false })
            : null;

        _log.LogInformation("Export manifest built for workflow '{Name}' (Id={Id}) by '{By}'. HasSchedule={Sched}",
            wf.Name, workflowId, exportedBy, schedule is not null);

        // Uses the decrypted graph so sub-workflow ids inside settings are readable; the root id
        // is seeded as visited, so a child that points back at the root is not fetched again.
        var childGraphs = await CollectChildGraphsAsync(decryptedGraph, workflowId);
        // Devices, variables and warnings are gathered from the unpatched graphs, before any
        // localhost broker rewrite further down.
        var devices     = CollectReferencedDevices(decryptedGraph, childGraphs);
        var variables   = await CollectVariablesAsync(workflowId);

        // The returned list is mutable; catalog and ingress warnings are appended to it later in
        // this method.
        var warnings = GenerateInfrastructureWarnings(wf.Name, devices, decryptedGraph, childGraphs);

        // Cloud monitoring takes URL and token from the caller; every other target resolves the
        // URL from configuration and only uses a caller token if one is supplied.
        string? controlPlaneUrl;
        string? agentToken = null;
        string? agentTokenId = null;
        if (monitoringTarget == ExportMonitoringTarget.Cloud)
        {
            if (string.IsNullOrWhiteSpace(controlPlaneUrlOverride))
                throw new InvalidOperationException("Cloud monitoring requires a control plane URL. Set CloudUrl in the export dialog before exporting.");

            // The URL is trimmed and every trailing slash is removed, so " host/path// " becomes
            // "host/path" before normalization.
            controlPlaneUrl = controlPlaneUrlOverride.Trim().TrimEnd('/');
            // A blank override counts as no token, which later triggers a freshly issued token for
            // user-owned exports.
            agentToken = string.IsNullOrWhiteSpace(agentTokenOverride) ? null : agentTokenOverride;
            agentTokenId = agentTokenIdOverride;
        }
        else
        {
            // Resolve may auto-detect a URL; the log only records when that auto-detected value is
            // the one being used.
            controlPlaneUrl = ControlPlaneUrlResolver.Resolve(_config);
            if (!ControlPlaneUrlResolver.IsExplicitlyConfigured(_config))
            {
                _log.LogInformation(
                    "Runtime:ControlPlaneUrl not set — using auto-detected control plane URL '{Url}' for export.",
                    controlPlaneUrl);
            }

            // A token id override is only taken together with a non-blank token; a lone id is
            // ignored.
            if (!string.IsNullOrWhiteSpace(agentTokenOverride))
            {
                agentToken = agentTokenOverride;
                agentTokenId = agentTokenIdOverride;
            }
        }

        // The public base URL comes from Authentication:PublicBaseUrl, else Cloud:BaseUrl; if
        // normalization returns null, the previous URL is kept.
        controlPlaneUrl = Dalsavik.Core.DalsavikPublicOrigin.NormalizeControlPlaneBase(
            controlPlaneUrl,
            publicBaseUrl: _config["Authentication:PublicBaseUrl"] ?? _config["Cloud:BaseUrl"]) ?? controlPlaneUrl;

        // Catalog mode clears any token set above, including caller overrides; otherwise a missing
        // token gets a new workflow-scoped one.
        if (bindingMode == ExportBindingMode.CatalogClaimable)
        {
            // Clone buyers sign in and claim — never ship the publisher's bearer token.
            agentToken = null;
            agentTokenId = null;
            // The ordinal "CATALOG:" prefix check keeps the claim notice from being added twice if
            // the warning list already holds one.
            if (!warnings.Any(w => w.StartsWith("CATALOG:", StringComparison.Ordinal)))
            {
                warnings.Add(
                    "CATALOG: This package has no owner agent token. The recipient must sign in / register and pair at /pair " +
                    "so monitoring binds to their Dalsavik Cloud account — not the publisher's.");
            }

            _log.LogInformation(
                "Catalog claimable export for workflow {Id} — no owner AgentToken.", workflowId);
        }
        else if (string.IsNullOrWhiteSpace(agentToken))
        {
            // IssueToken returns the id and the raw token value; both are written into the
            // manifest so the agent can present the token.
            var (tokenId, rawToken) = _agentTokens.IssueToken(workflowId);
            agentToken = rawToken;
            agentTokenId = tokenId;
            _log.LogInformation("Issued ingress agent token for workflow {Id} (tokenId={TokenId}).", workflowId, tokenId);
        }

        // Catalog packages get a random 32-character hex id ("N" format, no hyphens); user-owned
        // exports leave PackageId null.
        var packageId = bindingMode == ExportBindingMode.CatalogClaimable
            ? Guid.NewGuid().ToString("N")
            : null;

        // Compute MQTT broker host from the resolved control plane URL
        // (pure IP or hostname extracted from scheme+host of the control plane URL)
        string? mqttBrokerHost = null;
        // A relative or malformed URL fails TryCreate, which leaves the broker host null and also
        // skips the Z-Wave URL and the localhost rewrite below.
        if (!string.IsNullOrWhiteSpace(controlPlaneUrl) && Uri.TryCreate(controlPlaneUrl, UriKind.Absolute, out var cpUri))
        {
            mqttBrokerHost = cpUri.Host; // This IS the broker — the API runs the Zigbee2MQTT + MQTT infrastructure
        }

        // Compute Z-Wave JS UI API URL from the resolved control plane URL
        string? zwaveApiUrl = null;
        // Only device instances with connector "zwave" trigger this; zwave.* node types without a
        // bound device instance do not produce a Z-Wave URL.
        if (devices.Any(d => d.ConnectorId.Equals("zwave", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(mqttBrokerHost))
        {
            var zwPort = _config.GetValue<int>("ZWave:ApiPort", 8091);
            zwaveApiUrl = $"http://{mqttBrokerHost}:{zwPort}";
        }

        // Rewrite graph nodes that were authored against localhost so they point at the
        // broker host baked into the manifest.
        if (!string.IsNullOrWhiteSpace(mqttBrokerHost))
        {
            // Both the root graph and every child graph are rewritten, so the manifest never mixes
            // patched and unpatched graphs.
            decryptedGraph = ExportGraphBrokerPatcher.RewriteLocalBrokerHosts(decryptedGraph, mqttBrokerHost);
            // childGraphs is a Dictionary<int,string>; ToDictionary nullability inference is unreliable here.
            childGraphs = childGraphs.ToDictionary(kv => kv.Key, kv => ExportGraphBrokerPatcher.RewriteLocalBrokerHosts(kv.Value, mqttBrokerHost!));
        }

        // This interim manifest only holds the fields the ingress route builders read; the
        // manifest returned below is built separately and does not reuse this instance.
        var manifest = new ExportManifest
        {
            WorkflowId            = workflowId,
            WorkflowName          = !string.IsNullOrWhiteSpace(exportNameOverride)
                ? exportNameOverride.Trim()
                : wf.Name,
            GraphJson             = decryptedGraph,
            TriggerConfigJson     = Dalsavik.Core.Triggers.GraphTriggerConfigDeriver.Resolve(
                wf.TriggerConfigJson, decryptedGraph),
            ScheduleJson          = scheduleJson,
        };

        // Resolve ingress routes: UI selections override the values stored on the workflow.
        var savedAfter = ExportIngressConfigSerializer.TryParse(wf.ExportIngressConfigJson);
        // The ingress options from the call are merged with the configuration saved on the
        // workflow, with the call's values taking precedence.
        var resolvedIngress = ExportIngressConfigSerializer.CoalesceWithSaved(ingress, savedAfter);
        // Routes are resolved against the patched graph and derived trigger config held in the
        // interim manifest.
        var resolvedEventRoutes = IngressRouteBuilder.ResolveEventRoutes(
            [manifest],
            resolvedIngress?.EventRoutes);

        // Emit ingress warnings so the export package documents what will actually run.
        warnings.AddRange(IngressRouteBuilder.BuildIngressExportWarnings([manifest]));

        // File-watch routes follow the same merge as event routes, using the merged ingress
        // options.
        var resolvedFileWatchRoutes = IngressRouteBuilder.ResolveFileWatchRoutes(
            [manifest],
            resolvedIngress?.FileWatchRoutes);

        // Build dashboard config schema — declares which setting fields operators can edit
        // at runtime via the agent dashboard without re-exporting.
        var dashSchema = Dalsavik.Core.Dashboard.DashboardConfigSchemaBuilder.Build(
            workflowId, decryptedGraph, childGraphs, _registry);
        // An empty schema is stored as null rather than as serialized JSON with no fields.
        var dashSchemaJson = dashSchema.Fields.Count > 0
            ? System.Text.Json.JsonSerializer.Serialize(dashSchema, new System.Text.Json.JsonSerializerOptions
              {
                  PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                  WriteIndented        = false,
              })
            : null;

        // Logged only when fields exist, matching the null schema for the empty case.
        if (dashSchema.Fields.Count > 0)
            _log.LogInformation(
                "Export manifest includes {Count} dashboard-configurable field(s) for workflow '{Name}'.",
                dashSchema.Fields.Count, wf.Name);

        // Devices (provisioned on the agent on first run) and Variables (workflow + global
        // variables seeded into the agent DB) are part of the manifest.
        return new ExportManifest
        {
            WorkflowId          = workflowId,
            WorkflowName        = !string.IsNullOrWhiteSpace(exportNameOverride) ? exportNameOverride.Trim() : wf.Name,
            WorkflowVersion     = wf.Version,
            ExportedAt          = DateTime.UtcNow,
            ExportedBy          = exportedBy,
            GraphJson           = decryptedGraph,
            ExecutionPolicyJson = wf.ExecutionPolicyJson,
            TriggerConfigJson   = Dalsavik.Core.Triggers.GraphTriggerConfigDeriver.Resolve(
                wf.TriggerConfigJson, decryptedGraph),
            ScheduleJson        = scheduleJson,
            WebhookPort         = webhookPort,
            DashboardPort       = dashboardPort,
            ChildWorkflowGraphs = childGraphs,
            Devices             = devices,
            Variables           = variables,
            ControlPlaneUrl     = controlPlaneUrl,
            AgentToken          = agentToken,
            AgentTokenId        = agentTokenId,
            BindingMode         = ExportBindingModeHelper.ToManifestValue(bindingMode),
            PackageId           = packageId,
            MonitoringTarget    = ExportMonitoringTargetHelper.ToManifestValue(monitoringTarget),
            Warnings            = warnings,
            MqttBrokerHost      = mqttBrokerHost,
            MqttBrokerPort      = _config.GetValue<int>("Zigbee2Mqtt:MqttPort", 1883),
            ZWaveApiUrl         = zwaveApiUrl,
            EventRoutes         = resolvedEventRoutes,
            FileWatchRoutes     = resolvedFileWatchRoutes,
            DashboardConfigSchemaJson = dashSchemaJson,
        };
    }

    /// <summary>
    /// Recursively walks the graph for automation.subWorkflow nodes and collects
    /// each child SavedWorkflow's graph JSON so the agent can register them.
    /// Cycle detection via visited set.
    /// </summary>
    private async Task<Dictionary<int, string>> CollectChildGraphsAsync(
        string graphJson, int rootId, HashSet<int>? visited = null)
    {
        // The first call seeds the set with the root id; recursive calls share the same set, so an
        // id fetched anywhere in the walk is excluded from later scans.
        visited ??= new HashSet<int> { rootId };
        var result = new Dictionary<int, string>();

        // Ids are extracted inside the try; a parse failure or an unreadable value logs a warning
        // and returns the empty result for this graph only.
        int[] childIds;
        try
        {
            using var doc   = JsonDocument.Parse(graphJson);
            if (!doc.RootElement.TryGetProperty("nodes", out var nodesEl)) return result;

            // A childWorkflowId may be a JSON number or a numeric string; missing or unparsable
            // values become 0 and are dropped, so ids 2, "3" and 1 under visited {1} yield [2, 3].
            childIds = nodesEl.EnumerateArray()
                .Where(n => n.TryGetProperty("data", out var d) && d.TryGetProperty("nodeType", out var t)
                            && t.GetString() == "automation.subWorkflow")
                .Select(n =>
                {
                    if (!n.TryGetProperty("data", out var d)) return 0;
                    if (!d.TryGetProperty("settings", out var s)) return 0;
                    if (!s.TryGetProperty("childWorkflowId", out var v)) return 0;
                    // GetInt32 throws for a number that is not an Int32, such as 2.5, and that
                    // exception lands in the catch below.
                    return v.ValueKind == JsonValueKind.Number ? v.GetInt32()
                        : int.TryParse(v.GetString(), out var id) ? id : 0;
                })
                .Where(id => id > 0 && !visited.Contains(id))
                .Distinct()
                .ToArray();
        }
        catch (Exception ex)
        {
            // Only the message is logged; the caller still receives an empty map for this graph
            // and the export continues.
            _log.LogWarning("SubWorkflow graph scan failed: {Msg}", ex.Message);
            return result;
        }

        // Each child is fetched, decrypted, audited and recursed into before the next sibling,
        // depth first.
        foreach (var childId in childIds)
        {
            // Marked visited before the load so deeper levels skip it even if the load or
            // recursion throws.
            visited.Add(childId);
            var child = await _workflows.GetByIdAsync(childId);
            if (child is null)
            {
                // Fail-closed: do NOT silently skip missing children; refuse the export
                // up-front with a clear remediation hint.
                throw new InvalidOperationException(
                    $"Sub-workflow #{childId} referenced by workflow #{rootId} was not found. " +
                    "Ensure all referenced child workflows exist before exporting.");
            }
            // A child whose secrets cannot be decrypted fails the whole export, just like the root
            // graph.
            var decryptedChild = _secrets.DecryptSecrets(child.GraphJson);
            EnsureGraphSecretsDecrypted(decryptedChild, child.Name);
            result[childId] = decryptedChild;

            // Recurse into child graphs
            foreach (var kv in await CollectChildGraphsAsync(decryptedChild, childId, visited))
                result[kv.Key] = kv.Value;
        }

        return result;
    }

    /// <summary>
    /// Scans all graphs for nodes bound to a device instance, resolves each referenced instance from
    /// the registry, and returns the ones that exist as <see cref="ExportedDevice"/> descriptors.
    /// </summary>
    private List<ExportedDevice> CollectReferencedDevices(
        string graphJson, Dictionary<int, string> childGraphs)
    {
        // The root graph is scanned together with every collected child graph.
        var allGraphs = (new[] { graphJson }).Concat(childGraphs.Values).ToList();
        // Case-insensitive, so "Dev1" and "dev1" in different graphs are treated as one device
        // instance and looked up once.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var g in allGraphs)
        {
            try
            {
                using var doc = JsonDocument.Parse(g);
                if (!doc.RootElement.TryGetProperty("nodes", out var nodesEl)) continue;
                foreach (var node in nodesEl.EnumerateArray())
                {
                    if (!node.TryGetProperty("data", out var data)) continue;
                    if (!data.TryGetProperty("deviceInstanceId", out var diEl)) continue;
                    // Blank ids and the "__unbound__" marker are skipped, so unbound nodes
                    // contribute no device.
                    var id = diEl.GetString();
                    if (!string.IsNullOrWhiteSpace(id) && id != "__unbound__")
                        ids.Add(id);
                }
            }
            catch (JsonException ex)
            {
                _log.LogDebug(ex, "[WorkflowExportService] Malformed graph JSON when collecting devices — skipping.");
            }
        }

        var result = new List<ExportedDevice>();
        foreach (var id in ids)
        {
            // Instances missing from the registry are dropped without a warning; only found
            // instances appear in the manifest.
            var inst = _devices.Get(id);
            if (inst is not null)
                result.Add(new ExportedDevice
                {
                    DeviceInstanceId = inst.DeviceInstanceId,
                    ConnectorId      = inst.ConnectorId,
                    DisplayName      = inst.DisplayName,
                    Configuration    = inst.Configuration,
                    ProfileId        = inst.ProfileId,
                    FirmwareAdapterId = inst.FirmwareAdapterId,
                });
        }
        // The log lists the ids actually exported, not every id found in the graphs.
        _log.LogInformation("Collected {Count} device(s) for export: [{Ids}]",
            result.Count, string.Join(", ", result.Select(d => d.DeviceInstanceId)));
        return result;
    }

    /// <summary>
    /// Collects workflow-specific variables plus all global variables for seeding the agent database.
    /// </summary>
    private async Task<List<ExportedVariable>> CollectVariablesAsync(int workflowId, CancellationToken ct = default)
    {
        // Workflow-scoped entries come first, then globals; keys present in both scopes are both
        // kept, with no deduplication.
        var result = new List<ExportedVariable>();

        // Workflow-scoped variables (workflow_id = N)
        var wfVars = await _variables.ListAsync(workflowId, ct);
        // Each entry keeps the workflow id the store reports for it.
        foreach (var v in wfVars)
            result.Add(new ExportedVariable { WorkflowId = v.WorkflowId, Key = v.Key, Value = v.Value });

        // Global variables (workflow_id = 0)
        var globalVars = await _variables.ListAsync(GlobalVariableScope.WorkflowId, ct);
        // Every global entry is stamped with the global scope id whatever the store returns, so
        // the agent can tell them apart from workflow entries.
        foreach (var v in globalVars)
            result.Add(new ExportedVariable { WorkflowId = GlobalVariableScope.WorkflowId, Key = v.Key, Value = v.Value });

        _log.LogInformation("Collected {Count} variable(s) for export ({WfCount} workflow, {GCount} global).",
            result.Count, wfVars.Count, globalVars.Count);
        return result;
    }

    /// <summary>
    /// Ensures <paramref name="targetOs"/>/<paramref name="arch"/> runtime-bin is (re)published.
    /// </summary>
    public Task<string?> EnsureRuntimeBinDirectoryAsync(
        ExportTargetOs targetOs,
        ExportCpuArchitecture arch = ExportCpuArchitecture.X64,
        CancellationToken ct = default)
        => _runtimePublisher.EnsureRuntimeBinAsync(targetOs, arch, ct);

    /// <summary>Synchronous peek — returns an existing bin dir without publishing.</summary>
    public string? FindRuntimeBinDirectory(ExportTargetOs? targetOs = null)
    {
        // With an explicit OS this only checks the X64 build and skips the configured path and the
        // fallback directories.
        if (targetOs is not null)
            return _runtimePublisher.ResolveExistingBinDirectory(targetOs.Value, ExportCpuArchitecture.X64);

        // A configured Export:RuntimeBinPath wins only when it actually contains the runtime
        // binary; otherwise the fallback directories are tried.
        var configured = _config["Export:RuntimeBinPath"];
        if (!string.IsNullOrWhiteSpace(configured) && RuntimeBinaryPublisher.ContainsRuntimeBinary(configured))
            return configured;

        // Tries runtime-bin beside the running app, then one three levels up, returning the first
        // that holds the binary or null if none does.
        var baseDir = AppContext.BaseDirectory;
        foreach (var candidate in new[]
        {
            Path.Combine(baseDir, "runtime-bin"),
            Path.Combine(baseDir, "..", "..", "..", "runtime-bin"),
        })
        {
            // The ".." segments are collapsed so the returned path is absolute and normalized.
            var full = Path.GetFullPath(candidate);
            if (RuntimeBinaryPublisher.ContainsRuntimeBinary(full)) return full;
        }
        return null;
    }

    /// <summary>
    /// Scans all workflow graphs for node types known to require infrastructure that cannot be
    /// baked into an export package (Zigbee USB dongle, Z-Wave USB dongle, API MQTT reachability).
    /// </summary>
    private List<string> GenerateInfrastructureWarnings(
        string workflowName,
        List<ExportedDevice> devices,
        string graphJson,
        Dictionary<int, string> childGraphs)
    {
        // Each category adds one warning, whose text before the first colon is used as a short tag
        // in the summary log.
        var warnings = new List<string>();

        // Connectors are compared case-insensitively against fixed ids such as "zigbee" and
        // "canBus".
        var hasZigbeeDevices = devices.Any(d => d.ConnectorId.Equals("zigbee", StringComparison.OrdinalIgnoreCase));
        var hasZwaveDevices  = devices.Any(d => d.ConnectorId.Equals("zwave", StringComparison.OrdinalIgnoreCase));
        var hasMatterDevices = devices.Any(d => d.ConnectorId.Equals("matter", StringComparison.OrdinalIgnoreCase));
        var hasCanBusDevices = devices.Any(d => d.ConnectorId.Equals("canBus", StringComparison.OrdinalIgnoreCase));
        var hasMqttDevices   = devices.Any(d => d.ConnectorId.Equals("mqtt", StringComparison.OrdinalIgnoreCase));
        var hasModbusDevices = devices.Any(d => d.ConnectorId.Equals("modbusTcp", StringComparison.OrdinalIgnoreCase));
        var hasOpcUaDevices  = devices.Any(d => d.ConnectorId.Equals("opcUa", StringComparison.OrdinalIgnoreCase));
        // Because this starts false, the condition below always holds and the node-type scan
        // always runs; MQTT is detected from device connectors only.
        var hasScriptExecute = false;

        // Also scan graph node types for nodes that need dongle presence even if no device instances exist yet
        if (!hasZigbeeDevices || !hasZwaveDevices || !hasMatterDevices || !hasCanBusDevices
            || !hasModbusDevices || !hasOpcUaDevices || !hasScriptExecute)
        {
            // Node types are matched by prefix, so a "zigbee.*" node raises the Zigbee warning
            // even with no Zigbee device instance.
            var allGraphs = (new[] { graphJson }).Concat(childGraphs.Values);
            foreach (var g in allGraphs)
            {
                try
                {
                    using var doc = JsonDocument.Parse(g);
                    if (!doc.RootElement.TryGetProperty("nodes", out var nodesEl)) continue;
                    foreach (var node in nodesEl.EnumerateArray())
                    {
                        if (!node.TryGetProperty("data", out var data)) continue;
                        if (!data.TryGetProperty("nodeType", out var typeEl)) continue;
                        // A missing or null nodeType becomes an empty string, which matches no
                        // prefix.
                        var nt = typeEl.GetString() ?? string.Empty;
                        if (nt.StartsWith("zigbee.", StringComparison.OrdinalIgnoreCase)) hasZigbeeDevices = true;
                        if (nt.StartsWith("zwave.",  StringComparison.OrdinalIgnoreCase)) hasZwaveDevices  = true;
                        if (nt.StartsWith("matter.", StringComparison.OrdinalIgnoreCase)) hasMatterDevices  = true;
                        if (nt.StartsWith("canBus.", StringComparison.OrdinalIgnoreCase)) hasCanBusDevices  = true;
                        if (nt.StartsWith("modbusTcp.", StringComparison.OrdinalIgnoreCase)) hasModbusDevices = true;
                        if (nt.StartsWith("opcUa.", StringComparison.OrdinalIgnoreCase)) hasOpcUaDevices = true;
                        if (nt.Equals("script.execute", StringComparison.OrdinalIgnoreCase)) hasScriptExecute = true;
                    }
                }
                catch (JsonException ex)
                {
                    _log.LogDebug(ex, "[WorkflowExportService] Malformed graph JSON when collecting devices — skipping.");
                }
            }
        }

        // Add warnings for each infrastructure category that the workflow requires
        var controlPlaneUrl = _config["Runtime:ControlPlaneUrl"];

        // The warning shows the configured URL, or a placeholder naming the setting when it is
        // blank.
        if (hasZigbeeDevices)
            warnings.Add($"ZIGBEE: This workflow uses ZigBee devices. ZigBee devices are paired with a specific USB coordinator (antenna) and CANNOT be transferred to another coordinator. The runtime machine requires: (1) Zigbee2MQTT running and connected to a ZigBee USB coordinator, (2) an MQTT broker on port 1883, (3) all ZigBee devices paired with that coordinator. If the runtime runs on a DIFFERENT machine than the API server, configure it to connect to the API server's MQTT broker remotely (host: {(string.IsNullOrWhiteSpace(controlPlaneUrl) ? "<configure Runtime:ControlPlaneUrl>" : controlPlaneUrl)}).");

        if (hasZwaveDevices)
            warnings.Add("ZWAVE: This workflow uses Z-Wave devices. Z-Wave devices are paired with a specific USB dongle and CANNOT be transferred. The runtime machine requires: (1) Z-Wave JS UI running (default port 8091), (2) a Z-Wave USB dongle, (3) all Z-Wave devices paired with that dongle. For remote runtimes, configure the Z-Wave JS UI to accept remote connections or set ZWave:ApiPort in the API config.");

        if (hasMatterDevices)
            warnings.Add("MATTER: This workflow uses Matter devices. The runtime machine must be on the same LAN as the Matter endpoints (mDNS multicast 224.0.0.251:5353). UDP port 5540 is the default operational channel. Thread-only devices require an OpenThread Border Router on the network. Device health uses mDNS re-discovery + ICMP ping — no MQTT bridge needed.");

        if (hasCanBusDevices)
            warnings.Add("CAN BUS: This workflow uses CAN Bus. On Linux the runtime needs a SocketCAN interface (e.g. can0 or vcan0). On Windows/macOS export bundles use in-process simulation on vcan0 unless CanBus:ForceSimulation is disabled. Heartbeat checks traffic presence only — frame payload is not decoded for device health.");

        if (hasMqttDevices)
            warnings.Add("MQTT: This workflow uses MQTT devices. The runtime machine requires access to an MQTT broker. If devices are on the API server's broker, ensure the runtime can reach it over the network.");

        if (hasModbusDevices)
            warnings.Add("MODBUS TCP: This workflow uses Modbus TCP (PLC / industrial gateway). The runtime machine must have network access to each PLC IP address on port 502 (or the configured port). Modbus is on-prem only — it does not run in cloud execution.");

        if (hasOpcUaDevices)
            warnings.Add("OPC UA: This workflow uses OPC UA. The runtime machine must reach the OPC UA server endpoint (e.g. opc.tcp://192.168.1.10:4840) over the LAN. OPC UA is on-prem only — it does not run in cloud execution.");

        if (hasScriptExecute)
            warnings.Add(
                "SCRIPT (JavaScript): This workflow uses script.execute (sandboxed Jint). It is built into Dalsavik.Runtime — " +
                "no extra plugin is required for single or multi-workflow exports. The node is Dangerous: operator approval is " +
                "required when the workflow runs on the agent.");

        // Adds the Memory Vault hint only when a memoryVault.* node exists.
        if (CollectMemoryVaultOllamaExportHint(graphJson, childGraphs) is { } mvOllamaNote)
            warnings.Add(mvOllamaNote);

        // The registry is passed in so node safety levels can be looked up by type.
        if (ExportGraphSecurityScanner.ContainsApprovalGatedNode(graphJson, childGraphs, _registry))
        {
            warnings.Add(
                "DANGEROUS: This workflow contains Dangerous or Armed Required nodes. Operator approval (and a second operator arm step for Armed Required nodes) is required on the runtime agent dashboard when the workflow runs.");
        }

        if (ExportGraphSecurityScanner.ContainsBusinessApprovalNode(graphJson, childGraphs))
            warnings.Add("APPROVAL: This workflow uses business approval nodes. Enable operator approval support at export to pre-configure the agent dashboard for /approvals.");

        // If this workflow needs external infra but the API has no control plane URL configured,
        // remote runtimes will fail to resolve where the broker lives
        if ((hasZigbeeDevices || hasZwaveDevices || hasMqttDevices) && string.IsNullOrWhiteSpace(controlPlaneUrl))
            warnings.Add("REMOTE_BRIDGE: Runtime:ControlPlaneUrl is not configured on the API server. Remote runtimes will not be able to resolve the MQTT broker or Z-Wave JS UI address. Set Runtime:ControlPlaneUrl in the API's appsettings.json to the externally reachable URL of this server (e.g. http://192.168.1.100:5000).");

        // The summary logs only each warning's tag, for example "ZIGBEE | DANGEROUS", not the full
        // texts.
        if (warnings.Count > 0)
            _log.LogWarning(
                "Export for workflow '{Name}' generated {Count} infrastructure warning(s): {Warnings}",
                workflowName, warnings.Count, string.Join(" | ", warnings.Select(w => w.Split(':')[0])));

        return warnings;
    }

    /// <summary>
    /// Returns an export hint when the graphs use Memory Vault nodes; the hint is stricter when
    /// a remote Ollama URL is an explicit loopback address.
    /// </summary>
    private static string? CollectMemoryVaultOllamaExportHint(
        string graphJson,
        Dictionary<int, string> childGraphs)
    {
        // Flags are collected across the root and all child graphs; one localhost node anywhere
        // selects the stricter hint.
        var hasMemoryVault = false;
        var hasLocalhostOllama = false;
        foreach (var g in (new[] { graphJson }).Concat(childGraphs.Values))
        {
            try
            {
                using var doc = JsonDocument.Parse(g);
                if (!doc.RootElement.TryGetProperty("nodes", out var nodesEl)) continue;
                foreach (var node in nodesEl.EnumerateArray())
                {
                    if (!node.TryGetProperty("data", out var data)) continue;
                    var nodeType = data.TryGetProperty("nodeType", out var ntEl) ? ntEl.GetString() : null;
                    if (nodeType is null || !nodeType.StartsWith("memoryVault.", StringComparison.OrdinalIgnoreCase))
                        continue;

                    hasMemoryVault = true;
                    if (!data.TryGetProperty("settings", out var settings)) continue;

                    var remoteUrl = settings.TryGetProperty("remoteUrl", out var ru) ? ru.GetString() : null;
                    var modelSource = settings.TryGetProperty("modelSource", out var ms) ? ms.GetString() : null;

                    // Only a blank modelSource or "remote" counts; a localhost remoteUrl with
                    // another source such as "landing" is not flagged.
                    if ((string.IsNullOrWhiteSpace(modelSource)
                         || modelSource.Equals("remote", StringComparison.OrdinalIgnoreCase))
                        && !string.IsNullOrWhiteSpace(remoteUrl)
                        && IsLoopbackHttpUrl(remoteUrl))
                    {
                        hasLocalhostOllama = true;
                    }
                }
            }
            catch (JsonException)
            {
                /* ignore malformed JSON */
            }
        }

        // With no memoryVault.* node at all, null is returned and no hint is added.
        if (!hasMemoryVault) return null;

        // The stricter hint wins even when other Memory Vault nodes use non-loopback URLs.
        if (hasLocalhostOllama)
        {
            return "MEMORY VAULT: This agent uses SQLite on the runtime machine (not cloud MySQL). " +
                   "Memory Vault nodes point Ollama at localhost/127.0.0.1 — that means Ollama must run on the SAME machine as the exported agent. " +
                   "For a remote Ollama/OpenAI-compatible host, set remoteUrl to a LAN/VPN URL (not localhost) before export. " +
                   "Cloud Studio execution is separate: there localhost Ollama is rejected when Provider=mysql.";
        }

        return "MEMORY VAULT: Exported agents use SQLite. Pick Ollama target in the export dialog (Ollama on the agent, Dalsavik Cloud AI, custom URL, or search-only). Prefer empty remoteUrl + host settings or modelSource=landing — avoid baking designer localhost into the graph.";
    }

    private static bool IsLoopbackHttpUrl(string url)
    {
        // Any absolute URI is accepted here; the scheme is not checked, only the host.
        if (string.IsNullOrWhiteSpace(url)) return false;
        // The URL is trimmed first, so surrounding whitespace does not stop parsing.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        var host = uri.Host;
        // Uri.IsLoopback already covers localhost and 127.x addresses; the explicit host
        // comparisons are kept alongside it.
        return uri.IsLoopback
               || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || host == "127.0.0.1"
               || host == "::1";
    }

    private void EnsureGraphSecretsDecrypted(string graphJson, string workflowLabel)
    {
        // The auditor reports fields in the decrypted graph that still look encrypted; an empty
        // list means the graph can be exported.
        var issues = GraphSecretAuditor.FindEncryptedFields(graphJson);
        if (issues.Count == 0) return;

        foreach (var issue in issues)
        {
            _log.LogError(
                "Export credential decrypt FAILED — workflow '{Name}' node={NodeId} type={NodeType} setting={Setting}: {Reason}",
                workflowLabel, issue.NodeId, issue.NodeType, issue.SettingName, issue.Reason);
        }

        // Every failing field is logged before this single exception, which gives the count and
        // points to the encryption key setting.
        throw new InvalidOperationException(
            $"Workflow '{workflowLabel}' has {issues.Count} credential(s) that could not be decrypted for export. " +
            "Check Credentials:EncryptionKey in Studio appsettings matches the key used when secrets were saved.");
    }
}
