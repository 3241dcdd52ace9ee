/*
 * Declares the Grafana connector's metadata: its identity and look, and five capabilities. Each
 * capability's settings list starts with the same shared connection settings, followed by its own
 * fields. The class holds only data. The executors in this document read these setting names from
 * node settings, so renaming a Name here means renaming it in the matching executor too. Several
 * declared defaults match the executors' own fallbacks: folderId "0", overwrite "true", from
 * "now-1h" and to "now".
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Grafana;

public class GrafanaConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Connection fields shared by every capability. The array is static, so its SettingDefinition
    /// objects are created once. The spread in each capability copies references to them, so all
    /// five capabilities point at the same instances, and changing one changes it everywhere.
    /// apiKey and basicPass are flagged secret. Whether apiKey or the basic pair is used depends on
    /// authMode, whose default "apikey" is also what the executors assume when the setting is
    /// absent.
    /// </summary>
    private static readonly SettingDefinition[] ConnectionSettings =
    [
        new() { Name = "url", Label = "Grafana URL", Type = "text", Required = true, Placeholder = "https://grafana.example.com" },
        new() { Name = "authMode", Label = "Auth Mode", Type = "select", DefaultValue = "apikey",
            Options = new List<SettingOption>
            {
                new() { Value = "apikey", Label = "API Key / Service Account Token" },
                new() { Value = "basic", Label = "Basic Auth (user/pass)" }
            }
        },
        new() { Name = "apiKey", Label = "API Key", Type = "text", IsSecret = true, Placeholder = "glsa_..." },
        new() { Name = "basicUser", Label = "Username", Type = "text", Placeholder = "admin" },
        new() { Name = "basicPass", Label = "Password", Type = "text", IsSecret = true }
    ];

    /// <summary>
    /// Must equal the ConnectorId returned by the executors ("grafana"), and their CapabilityId
    /// values must equal the ids declared below.
    /// </summary>
    public override string ConnectorId => "grafana";
    public override string DisplayName => "Grafana";
    public override string Icon => "\U0001F4CA";
    public override string Color => "#F46800";
    public override string Description => "Post annotations, push metrics, manage dashboards, create snapshots, and query data sources on a Grafana instance.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The property is expression-bodied, so each read builds a new list and new capability
    /// objects; only the ConnectionSettings entries inside them are shared between reads. Every
    /// capability is typed PushData. grafanaQuery alone has SecurityLevel.None and
    /// IsSideEffectFree, while the other four are Write.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // Beyond the connection fields, only text is required here; dashboardUid and the
            // numeric panelId are optional. The snapshot capability below makes dashboardUid
            // required instead.
            CapabilityId = "grafanaAnnotation", DisplayName = "Post Annotation", Icon = "\U0001F4CC", Color = "#F46800",
            Category = "action", CapabilityType = CapabilityType.PushData, SecurityLevel = SecurityLevel.Write,
            HasInput = true, HasOutput = true,
            Description = "Creates an annotation on a Grafana dashboard panel to mark events, deployments, or alerts.",
            Settings =
            [
                ..ConnectionSettings,
                new() { Name = "dashboardUid", Label = "Dashboard UID", Type = "text", Placeholder = "abc123def" },
                new() { Name = "panelId", Label = "Panel ID", Type = "number" },
                new() { Name = "text", Label = "Annotation Text", Type = "textarea", Required = true, Placeholder = "Deployment v2.1 completed" },
                new() { Name = "tags", Label = "Tags (comma-separated)", Type = "text", Placeholder = "deploy,prod" }
            ]
        },
        new()
        {
            CapabilityId = "grafanaPushMetrics", DisplayName = "Push Metrics", Icon = "\U0001F4C8", Color = "#F46800",
            Category = "action", CapabilityType = CapabilityType.PushData, SecurityLevel = SecurityLevel.Write,
            HasInput = true, HasOutput = true,
            Description = "Pushes metrics to Grafana's Prometheus-compatible remote write endpoint.",
            Settings =
            [
                ..ConnectionSettings,
                new() { Name = "endpoint", Label = "Push Endpoint", Type = "text", DefaultValue = "/api/v1/push", Placeholder = "/api/v1/push" },
                new() { Name = "metricName", Label = "Metric Name", Type = "text", Required = true, Placeholder = "sensor_temperature_celsius" },
                new() { Name = "value", Label = "Value", Type = "text", Required = true, Placeholder = "{{temperature}}" },
                new() { Name = "labels", Label = "Labels (JSON)", Type = "textarea", DefaultValue = "{}", Placeholder = "{\"location\":\"warehouse\",\"sensor\":\"dht22\"}" }
            ]
        },
        new()
        {
            CapabilityId = "grafanaSnapshot", DisplayName = "Dashboard Snapshot", Icon = "\U0001F4F8", Color = "#F46800",
            Category = "action", CapabilityType = CapabilityType.PushData, SecurityLevel = SecurityLevel.Write,
            HasInput = true, HasOutput = true,
            Description = "Creates a point-in-time snapshot of a Grafana dashboard for sharing.",
            Settings =
            [
                ..ConnectionSettings,
                new() { Name = "dashboardUid", Label = "Dashboard UID", Type = "text", Required = true, Placeholder = "abc123def" },
                new() { Name = "name", Label = "Snapshot Name", Type = "text", Placeholder = "Daily report snapshot" },
                new() { Name = "expires", Label = "Expires (seconds)", Type = "number", DefaultValue = "3600" }
            ]
        },
        new()
        {
            CapabilityId = "grafanaDashboard", DisplayName = "Create/Update Dashboard", Icon = "\U0001F5A5️", Color = "#F46800",
            Category = "action", CapabilityType = CapabilityType.PushData, SecurityLevel = SecurityLevel.Write,
            HasInput = true, HasOutput = true,
            Description = "Creates or updates a Grafana dashboard programmatically from JSON.",
            Settings =
            [
                ..ConnectionSettings,
                new() { Name = "dashboardJson", Label = "Dashboard JSON", Type = "textarea", Required = true, Placeholder = "{\"title\":\"My Dashboard\",\"panels\":[...]}" },
                new() { Name = "folderId", Label = "Folder ID", Type = "number", DefaultValue = "0" },
                new() { Name = "overwrite", Label = "Overwrite", Type = "toggle", DefaultValue = "true" }
            ]
        },
        new()
        {
            CapabilityId = "grafanaQuery", DisplayName = "Query Data Source", Icon = "\U0001F50D", Color = "#F46800",
            Category = "action", CapabilityType = CapabilityType.PushData, SecurityLevel = SecurityLevel.None,
            HasInput = true, HasOutput = true, IsSideEffectFree = true,
            Description = "Queries a Grafana data source and returns results. Supports Prometheus, SQL, and other backends.",
            Settings =
            [
                ..ConnectionSettings,
                new() { Name = "datasourceUid", Label = "Datasource UID", Type = "text", Required = true, Placeholder = "P1809F7CD0C75ACF3" },
                new() { Name = "query", Label = "Query", Type = "textarea", Required = true, Placeholder = "up{job=\"prometheus\"}" },
                new() { Name = "from", Label = "From", Type = "text", DefaultValue = "now-1h", Placeholder = "now-1h" },
                new() { Name = "to", Label = "To", Type = "text", DefaultValue = "now", Placeholder = "now" }
            ]
        }
    ];
}
