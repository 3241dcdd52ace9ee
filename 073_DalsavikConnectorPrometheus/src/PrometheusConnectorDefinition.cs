using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Prometheus;

// ═════════════════════════════════════════════════════════════════════════════
// Prometheus Monitoring Connector
//
// Enables workflows that react to Prometheus alerts or query metrics directly.
//
// Alertmanager webhook events arrive at the registered path and are routed
// to PrometheusAlertTriggerExecutor via Dalsavik's WebhookRouter.
//
// queryPromQL and scrapeMetrics calls go to the Prometheus HTTP API.
// No API key is required for local instances; most Prometheus servers are
// network-restricted rather than token-protected.
//
// Alertmanager payload — Firing alert:
// {
//   "status": "firing",
//   "alerts": [{
//     "status": "firing",
//     "labels": { "alertname": "HighCPU", "severity": "critical", "instance": "10.0.0.1" },
//     "annotations": { "summary": "CPU above 90%", "description": "..." },
//     "startsAt": "2025-01-01T10:00:00Z",
//     "endsAt": "0001-01-01T00:00:00Z",
//     "generatorURL": "http://prometheus:9090/graph?g0.expr=..."
//   }],
//   "commonLabels": { "alertname": "HighCPU" },
//   "externalURL": "http://alertmanager:9093"
// }
// ═════════════════════════════════════════════════════════════════════════════

/// <summary>
/// Prometheus + Alertmanager connector.
///
/// Layers:     Cloud (HttpClient for queryPromQL and scrapeMetrics); Trigger for Alertmanager webhooks.
/// Transport:  HTTP/HTTPS (Prometheus HTTP API on port 9090). No credentials for local instances.
/// Sender:     Alertmanager webhook POST → triggers workflow run via WebhookRouter.
/// </summary>
public sealed class PrometheusConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Same ID as PrometheusAlertTriggerExecutor.ConnectorId. Each CapabilityId below pairs with an
    /// executor's CapabilityId, as "alertTrigger" does.
    /// </summary>
    public override string ConnectorId       => "prometheus";
    public override string DisplayName       => "Prometheus";
    public override string Icon              => "🔥";
    public override string Color             => "#E6522C";
    public override string Description       =>
        "Scrape metrics endpoints, run PromQL queries, and react to Alertmanager webhook events.";
    /// <summary>
    /// Every capability below also sets CloudCompatible.
    /// </summary>
    public override bool   SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so each read builds a new list and new contract objects. None of the
    /// three takes step input (HasInput is false), and each reads its settings from the node.
    /// alertTrigger is SecurityLevel.Public and needs no credentials. Although its path is
    /// Required, the executor still falls back to "/prom-alerts" when it is absent, and reports
    /// status "firing" when an alert carries none.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Setting DefaultValues are strings. PrometheusHttpHelper.TimeoutMs turns non-numeric,
            // zero or negative text into the fallback its caller passes. Each capability declares
            // its own default timeout: 5000 ms here, 10000 ms for queryPromQL.
            CapabilityId = "scrapeMetrics",
            DisplayName  = "Scrape Metrics",
            Icon         = "📡",
            Color        = "#E6522C",
            Category     = "integration",
            CapabilityType    = CapabilityType.KeystoreSignal,
            SecurityLevel     = SecurityLevel.Standard,
            HasInput          = false,
            HasOutput         = true,
            IsSideEffectFree  = true,
            CloudCompatible   = true,
            Description       = "Reads a Prometheus /metrics endpoint and returns the raw exposition text.",
            Settings          =
            [
                new SettingDefinition { Name = "url",       Label = "Metrics URL", Type = "text",   Required = true,  Placeholder = "http://localhost:9100/metrics" },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", Required = false, DefaultValue = "5000" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]  = "boolean — true when the scrape succeeded",
                ["raw"] = "string  — full metrics exposition text",
                ["url"] = "string  — the scraped URL",
            },
        },
        new CapabilityContract
        {
            CapabilityId = "queryPromQL",
            DisplayName  = "Query PromQL",
            Icon         = "🔍",
            Color        = "#E6522C",
            Category     = "integration",
            CapabilityType    = CapabilityType.KeystoreSignal,
            SecurityLevel     = SecurityLevel.Standard,
            HasInput          = false,
            HasOutput         = true,
            IsSideEffectFree  = true,
            CloudCompatible   = true,
            Description       = "Executes a PromQL instant query via GET /api/v1/query and returns the Prometheus API response.",
            Settings          =
            [
                new SettingDefinition { Name = "serverUrl", Label = "Prometheus Base URL", Type = "text",   Required = true,  Placeholder = "http://localhost:9090" },
                new SettingDefinition { Name = "query",     Label = "PromQL Query",        Type = "text",   Required = true,  Placeholder = "up", HelpText = "Any valid PromQL expression, e.g. rate(http_requests_total[5m])." },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)",        Type = "number", Required = false, DefaultValue = "10000" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]         = "boolean — true when the query succeeded",
                ["resultType"] = "string  — vector | matrix | scalar | string",
                ["result"]     = "object  — Prometheus API data.result array",
                ["query"]      = "string  — the PromQL expression used",
            },
        },
        new CapabilityContract
        {
            CapabilityId     = "alertTrigger",
            DisplayName      = "Alertmanager Webhook Trigger",
            Icon             = "🚨",
            Color            = "#E6522C",
            Category         = "trigger",
            CapabilityType   = CapabilityType.Trigger,
            SecurityLevel    = SecurityLevel.Public,
            HasInput         = false,
            HasOutput        = true,
            IsSideEffectFree = true,
            CloudCompatible  = true,
            Description      = "Fires a workflow run when Alertmanager POSTs a webhook event. The path setting registers the endpoint in Dalsavik's webhook router.",
            Settings         =
            [
                new SettingDefinition { Name = "path", Label = "Webhook Path", Type = "text", Required = true, Placeholder = "/prom-alerts/high-temp", HelpText = "Dalsavik will expose this path to receive Alertmanager webhooks." },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["alertName"]   = "string — alert name from labels.alertname",
                ["status"]      = "string — firing | resolved",
                ["labels"]      = "object — alert labels",
                ["annotations"] = "object — alert annotations",
                ["startsAt"]    = "string — ISO-8601 start time",
                ["endsAt"]      = "string — ISO-8601 end time",
            },
        },
    ];
}
