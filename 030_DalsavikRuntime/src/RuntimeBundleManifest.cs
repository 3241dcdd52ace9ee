using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Dalsavik.Core.Events;

namespace Dalsavik.Runtime;

/// <summary>
/// v2 bundle manifest — carries all workflows promoted to active for a tenant/package.
/// A single <c>.nodpkg</c> file contains this entire manifest serialized as JSON.
/// Also handles v1.x single-workflow manifests by auto-wrapping them.
/// </summary>
public sealed class RuntimeBundleManifest
{
    /// <summary>
    /// Case-insensitive matching lets manifests written with either camelCase or PascalCase
    /// property names load the same way.
    /// </summary>
    private static readonly JsonSerializerOptions _opts =
        new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    public string SchemaVersion { get; init; } = "2.0";
    public string BundleId { get; init; } = string.Empty;
    public string BundleName { get; init; } = string.Empty;
    public DateTime ExportedAt { get; init; } = DateTime.UtcNow;
    public string ExportedBy { get; init; } = "system";

    /// <summary>All published workflow manifests for this tenant/package.</summary>
    public List<RuntimeManifest> Workflows { get; init; } = [];

    /// <summary>Devices deduplicated by DeviceKey — one MQTT/Z-Wave entry per physical device.</summary>
    public List<RuntimeDevice> SharedDevices { get; init; } = [];

    /// <summary>Dashboard HTTP port; resolved at startup by scanning nearby and fallback ports if the preferred one is occupied.</summary>
    public int DashboardPort { get; init; } = 9090;

    /// <summary>Agent authentication token.</summary>
    public string AgentToken { get; init; }

    /// <summary>Agent token identifier.</summary>
    public string AgentTokenId { get; init; }

    /// <summary>userOwned | providerOwned</summary>
    public string BindingMode { get; init; } = "userOwned";

    /// <summary>Managed package ID.</summary>
    public string PackageId { get; init; }

    /// <summary>Cloud control plane URL.</summary>
    public string ControlPlaneUrl { get; init; }

    /// <summary>onprem | cloud | hybrid</summary>
    public string MonitoringTarget { get; init; } = "onprem";

    /// <summary>Structured warning codes.</summary>
    public List<string> Warnings { get; init; } = [];

    /// <summary>MQTT broker hostname for local devices.</summary>
    public string MqttBrokerHost { get; init; }

    /// <summary>MQTT broker TCP port. Default 1883.</summary>
    public int MqttBrokerPort { get; init; } = 1883;

    /// <summary>Z-Wave REST controller URL.</summary>
    public string ZWaveApiUrl { get; init; }

    /// <summary>
    /// Platform ingress routes. Routes external events (MQTT, file drops, …) to
    /// their target workflow(s).
    /// </summary>
    public List<EventRouteRule> EventRoutes { get; init; } = [];

    /// <summary>
    /// File-drop edge watchers. Each entry maps a directory path + glob to a workflow
    /// trigger node.
    /// </summary>
    public List<FileWatchRoute> FileWatchRoutes { get; init; } = [];

    /// <summary>Convenience accessor for single-workflow bundles — first workflow in the list.</summary>
    public RuntimeManifest PrimaryWorkflow => Workflows.Count > 0
        ? Workflows[0]
        : throw new InvalidOperationException("Bundle contains no workflows.");

    /// <summary>
    /// Only more than one workflow counts; the profile-folder name switches from the workflow id to
    /// the bundle id on this flag.
    /// </summary>
    public bool IsMultiWorkflow => Workflows.Count > 1;

    /// <summary>True when wrapped from a legacy v1.x single-workflow package.</summary>
    public bool IsSingleWorkflowFallback { get; init; }

    // ── Standard bundle filename inside the output directory ─────────────────
    public const string BundlePackageFileName = "runtime-bundle-manifest.nodpkg";

    // ── Load ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Load a bundle from disk.
    /// Prefers <c>runtime-bundle-manifest.nodpkg</c> (v2); falls back to
    /// <c>runtime-manifest.nodpkg</c> (v1) wrapped as a single-workflow bundle.
    /// Validates that the bundle contains at least one workflow with a real graph
    /// and at least one runnable workflow or route.
    /// </summary>
    public static RuntimeBundleManifest Load(string basePath)
    {
        // V2 bundle
        string bundlePath = ResolveBundlePath(basePath, BundlePackageFileName);
        // A v2 bundle always wins over a v1 manifest, even when both files are present in the same
        // folder.
        if (bundlePath is not null)
            return LoadBundle(bundlePath);

        // Fall back to single manifest and wrap
        string singlePath = ResolveBundlePath(basePath, "runtime-manifest.nodpkg");
        if (singlePath is not null)
            return WrapSingle(RuntimeManifest.Load(singlePath));

        // Reached only when neither file exists in the base folder or its config subfolder.
        throw new InvalidOperationException(
            "No runtime manifest found. Re-export the workflow from Dalsavik Studio.");
    }

    /// <summary>Search basePath then basePath/config.</summary>
    private static string? ResolveBundlePath(string basePath, string fileName)
    {
        // The base folder is checked before the config subfolder, so a copy in the root hides one
        // under config.
        string root = Path.Combine(basePath, fileName);
        if (File.Exists(root))
            return root;

        string configDir = Path.Combine(basePath, "config", fileName);
        return File.Exists(configDir) ? configDir : null;
    }

    /// <summary>Wrap a legacy v1.x manifest as a single-workflow bundle.</summary>
    public static RuntimeBundleManifest WrapSingle(RuntimeManifest manifest) => new()
    {
        SchemaVersion = "2.0",
        BundleId      = $"single-{manifest.WorkflowId}",
        BundleName    = manifest.WorkflowName,
        ExportedAt    = manifest.ExportedAt,
        ExportedBy    = manifest.ExportedBy,
        Workflows     = [manifest],
        SharedDevices = manifest.Devices,
        DashboardPort = manifest.DashboardPort,
        AgentToken    = manifest.AgentToken,
        AgentTokenId  = manifest.AgentTokenId,
        BindingMode   = manifest.BindingMode,
        PackageId     = manifest.PackageId,
        ControlPlaneUrl = manifest.ControlPlaneUrl,
        MonitoringTarget = manifest.MonitoringTarget,
        Warnings = manifest.Warnings,
        MqttBrokerHost = manifest.MqttBrokerHost,
        MqttBrokerPort = manifest.MqttBrokerPort,
        ZWaveApiUrl    = manifest.ZWaveApiUrl,
        EventRoutes    = manifest.EventRoutes,
        FileWatchRoutes = manifest.FileWatchRoutes,
        IsSingleWorkflowFallback = true
    };

    /// <summary>
    /// Returns a bundle only when it parses, holds at least one workflow, every workflow has a
    /// positive id and a non-empty graph, and something in it can run.
    /// </summary>
    private static RuntimeBundleManifest LoadBundle(string path)
    {
        RuntimeBundleManifest manifest;

        try
        {
            string json = Security.RuntimeManifestIO.ReadJson(path);
            manifest = JsonSerializer.Deserialize<RuntimeBundleManifest>(json, _opts)!;
        }
        catch (Exception ex)
        {
            // Any read or parse failure is rethrown with the file path attached and the original
            // exception kept as the inner one.
            throw new InvalidOperationException(
                $"Failed to deserialize bundle manifest at '{path}': {ex.Message}", ex);
        }

        // A JSON literal null deserializes to null without throwing, so it is caught here.
        if (manifest is null)
            throw new InvalidOperationException("Bundle manifest is null after deserialization.");

        // ── Structural guard: every workflow must have a real graph ───────────
        // The runtime must fail-fast rather than start an empty execution loop.
        if (manifest.Workflows.Count == 0)
            throw new InvalidOperationException("Bundle manifest contains no workflows.");

        foreach (RuntimeManifest wf in manifest.Workflows)
        {
            if (wf.WorkflowId <= 0)
                throw new InvalidOperationException(
                    $"Bundle workflow entry has invalid WorkflowId={wf.WorkflowId}.");

            // A graph of exactly "{}" is treated as empty; whitespace-padded variants such as "{
            // }" pass this check.
            if (string.IsNullOrWhiteSpace(wf.GraphJson) || wf.GraphJson == "{}")
                throw new InvalidOperationException(
                    $"Bundle workflow '{wf.WorkflowName}' (Id={wf.WorkflowId}) has an empty graph.");
        }

        // ── Runnable workflow guard ──────────────────────────────────────────────
        // At least one workflow must be either (a) background-capable (cron/schedule/
        // device listener), or (b) ingress-only (Manual Start) so it can be driven by
        // EventRouter routes. If both patterns are absent and no routes are configured,
        // the bundle is rejected.
        bool hasBackground = manifest.Workflows.Any(wf =>
            IngressWorkflowClassifier.HasBackgroundExecution(
                wf.TriggerConfigJson, wf.ScheduleJson, wf.GraphJson));

        // Routes alone make the bundle acceptable, even if no workflow is background-capable or
        // ingress-only.
        bool hasRoutes = manifest.EventRoutes.Count > 0 || manifest.FileWatchRoutes.Count > 0;

        bool hasIngress = manifest.Workflows.Any(wf =>
            IngressWorkflowClassifier.IsIngressOnly(
                wf.TriggerConfigJson, wf.ScheduleJson, wf.GraphJson));

        // The bundle is rejected only when all three conditions are false; any single one is
        // enough to start.
        if (!hasBackground && !hasRoutes && !hasIngress)
            throw new InvalidOperationException(
                "No workflow in the bundle can be executed. " +
                "Add a trigger or schedule, configure eventRoutes/fileWatchRoutes, or include at least one ingress-only (Manual Start) workflow.");

        return manifest;
    }
}
