/*
 * Describes one exported workflow package through init-only properties: identity, graph and
 * trigger JSON, schedule, ports, devices, variables, control-plane credentials and ingress routes.
 * Serialize copies these into an anonymous object with field names written out by hand and writes
 * indented JSON with the shared options. Only the fields listed there reach the output, and
 * schemaVersion comes from the SchemaVersion constant.
 */
using System.Text.Json;
using Dalsavik.Core.Events;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// The metadata record of an exported workflow package, serialised with camelCase.
/// </summary>
public sealed class ExportManifest
{
    public const string SchemaVersion  = "1.0";
    public const string FileName       = "runtime-manifest.nodpkg";

    public int               WorkflowId       { get; init; }
    /// <summary>
    /// Has no default, so it serializes as default(DateTime) unless the caller sets it. The preview
    /// service leaves it unset.
    /// </summary>
    public DateTime          ExportedAt       { get; init; }
    public string?           TriggerConfigJson { get; init; }
    public string?           ScheduleJson      { get; init; }
    public string?           WebhookPathPrefix { get; init; }

    public string?           ControlPlaneUrl   { get; init; }
    public string?           AgentToken        { get; init; }
    public string?           AgentTokenId      { get; init; }
    public string?           PackageId         { get; init; }

    public string? MqttBrokerHost { get; init; }

    public string? ZWaveApiUrl { get; init; }

    public string? DashboardConfigSchemaJson { get; init; }

    /// <summary>
    /// The anonymous names are already camelCase, so the naming policy matters for nested objects
    /// such as devices, variables and route rules. Null strings are still written out as null. The
    /// integer keys of ChildWorkflowGraphs appear as JSON string property names.
    /// </summary>
    public string Serialize() => JsonSerializer.Serialize(
        new
        {
            schemaVersion     = SchemaVersion,
            workflowId        = WorkflowId,
            workflowName      = WorkflowName,
            workflowVersion   = WorkflowVersion,
            exportedAt        = ExportedAt,
            exportedBy        = ExportedBy,
            graphJson         = GraphJson,
            executionPolicyJson = ExecutionPolicyJson,
            triggerConfigJson = TriggerConfigJson,
            scheduleJson      = ScheduleJson,
            webhookPort       = WebhookPort,
            dashboardPort     = DashboardPort,
            webhookPathPrefix = WebhookPathPrefix,
            childWorkflowGraphs = ChildWorkflowGraphs,
            devices           = Devices,
            variables         = Variables,
            controlPlaneUrl   = ControlPlaneUrl,
            agentToken        = AgentToken,
            agentTokenId      = AgentTokenId,
            bindingMode       = BindingMode,
            packageId         = PackageId,
            monitoringTarget  = MonitoringTarget,
            warnings          = Warnings,
            mqttBrokerHost    = MqttBrokerHost,
            mqttBrokerPort    = MqttBrokerPort,
            zwaveApiUrl       = ZWaveApiUrl,
            eventRoutes       = EventRoutes,
            fileWatchRoutes   = FileWatchRoutes,
            dashboardConfigSchemaJson = DashboardConfigSchemaJson,
        },
        _opts);

    /// <summary>
    /// As a static field it is set up before any Serialize call, even though it is declared below
    /// it.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        WriteIndented               = true,
    };

    // ── new properties — all have defaults so existing callers are unaffected ──
    public string            SchemaVersion_     { get; init; } = "1.0";
    public string            WorkflowName       { get; init; } = string.Empty;
    public string            ExportedBy         { get; init; } = "system";
    public string            GraphJson          { get; init; } = "{}";
    public string            ExecutionPolicyJson { get; init; } = "{}";
    public int               WebhookPort        { get; init; } = 8765;
    public int               DashboardPort      { get; init; } = 9090;
    /// <summary>
    /// The values are child graph JSON strings, which ExportPluginCollector scans along with
    /// GraphJson for custom node types.
    /// </summary>
    public Dictionary<int, string> ChildWorkflowGraphs { get; init; } = new();
    public List<ExportedDevice> Devices         { get; init; } = new();
    public List<ExportedVariable> Variables     { get; init; } = new();
    public int               WorkflowVersion    { get; init; } = 1;
    /// <summary>
    /// ExportMonitoringTargetHelper.Parse reads only "cloud" (trimmed, any case) back as Cloud;
    /// anything else, null included, becomes OnPrem.
    /// </summary>
    public string            MonitoringTarget   { get; init; } = ExportMonitoringTargetHelper.OnPremValue;  // ← "onprem" | "cloud"
    public string            BindingMode        { get; init; } = "userOwned";
    public List<string>      Warnings           { get; init; } = new();
    public int               MqttBrokerPort     { get; init; } = 1883;

    public List<EventRouteRule> EventRoutes { get; init; } = new();

    public List<FileWatchRoute> FileWatchRoutes { get; init; } = new();
}
