/*
 * Assembles the dashboard's Connections view model from the runtime manifest, the bundle manifest,
 * the ingress settings and the node registry. Build first copies the manifest into a WorkflowInfo.
 * It then appends channel cards in a fixed order: web requests, MQTT, up to six watched folders,
 * the start trigger, and up to eight bundle event routes. Next it scans every bundled workflow's
 * warnings and graph JSON, including child graphs, into one dictionary keyed by integration, and
 * turns any warning-derived hints into setup notes. Building the MQTT card also writes the MQTT
 * settings into the shared ingress status object, so each Build call has that side effect as well
 * as returning the model.
 */
using System.Text.Json;
using Dalsavik.Core.Events;
using Dalsavik.Core.Engine;
using Dalsavik.Runtime.Events;

namespace Dalsavik.Runtime.Dashboard;

/// <summary>Builds the Connections page from manifests, bundle routes, and node registry.</summary>
public sealed class RuntimeConnectionsService
{
    private readonly RuntimeManifest _manifest;
    private readonly RuntimeBundleManifest _bundle;
    private readonly MqttIngressConfig _mqttIngress;
    private readonly FileWatchIngressConfig _fileWatch;
    /// <summary>
    /// Shared status object that this class both writes (the MQTT settings) and reads
    /// (MqttConnected).
    /// </summary>
    private readonly RuntimeIngressStatus _ingressStatus;
    private readonly EventIngressAuth _eventIngress;
    private readonly AgentIdentity _identity;
    private readonly RuntimeEndpointInfo _endpoints;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly INodeRegistry _registry;

    public RuntimeConnectionsService(
        RuntimeManifest manifest,
        RuntimeBundleManifest bundle,
        MqttIngressConfig mqttIngress,
        FileWatchIngressConfig fileWatch,
        RuntimeIngressStatus ingressStatus,
        EventIngressAuth eventIngress,
        AgentIdentity identity,
        RuntimeEndpointInfo endpoints,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        INodeRegistry registry)
    {
        _manifest = manifest;
        _bundle = bundle;
        _mqttIngress = mqttIngress;
        _fileWatch = fileWatch;
        _ingressStatus = ingressStatus;
        _eventIngress = eventIngress;
        _identity = identity;
        _endpoints = endpoints;
        _configuration = configuration;
        _registry = registry;
    }

    public ConnectionsViewModel Build()
    {
        var wf = new RuntimeDashboardService.WorkflowInfo
        {
            WorkflowId = _manifest.WorkflowId,
            WorkflowName = _manifest.WorkflowName,
            ExportedAt = _manifest.ExportedAt,
            ExportedBy = _manifest.ExportedBy,
            HasSchedule = !string.IsNullOrWhiteSpace(_manifest.ScheduleJson),
            HasTrigger = !string.IsNullOrWhiteSpace(_manifest.TriggerConfigJson),
            TriggerType = _manifest.TriggerTypeId,
            SchemaVersion = _manifest.SchemaVersion,
        };

        // The insertion order here is the order in which the cards are listed in the returned
        // model.
        var channels = new List<ConnectionChannelInfo>();
        channels.Add(BuildHttpIngress());
        channels.Add(BuildMqttIngress());
        channels.AddRange(BuildFileWatch());
        channels.Add(BuildWorkflowTrigger(wf));

        // Only the first eight routes produce cards; with ten routes, routes nine and ten are
        // silently left out. A null Type shows as "any". The workflow column falls back from name
        // to id to a dash.
        foreach (var route in _bundle.EventRoutes.Take(8))
        {
            channels.Add(new ConnectionChannelInfo
            {
                Name = "Incoming message route",
                Status = "Ready",
                StatusBadgeClass = "badge-green",
                Summary = $"When a {FriendlySource(route.Source)} message arrives, workflow #{route.WorkflowId} can start.",
                Details = new[]
                {
                    new ConnectionDetailRow("Source", FriendlySource(route.Source)),
                    new ConnectionDetailRow("Type", route.Type ?? "any"),
                    new ConnectionDetailRow("Workflow", route.WorkflowName ?? route.WorkflowId?.ToString() ?? "—"),
                },
            });
        }

        var integrations = DetectIntegrations();
        var notes = BuildSetupNotes(integrations);

        return new ConnectionsViewModel
        {
            Workflow = wf,
            Channels = channels,
            Integrations = integrations,
            SetupNotes = notes,
        };
    }

    private ConnectionChannelInfo BuildHttpIngress()
    {
        var enabled = _eventIngress.IsEnabled;
        var port = _endpoints.DashboardPort;
        var baseUrl = $"http://127.0.0.1:{port}";
        return new ConnectionChannelInfo
        {
            Name = "Web requests",
            Status = enabled ? "Ready" : "Off",
            StatusBadgeClass = enabled ? "badge-green" : "badge-gray",
            Summary = enabled
                ? "Other systems can start or resume this workflow by sending a web request to this agent."
                : "Web event listening is turned off.",
            Details = new[]
            {
                new ConnectionDetailRow("Address", $"{baseUrl}/api/agent/event"),
                new ConnectionDetailRow("Also", $"{baseUrl}/api/agent/in · resume"),
            },
        };
    }

    private ConnectionChannelInfo BuildMqttIngress()
    {
        // The status copy happens before the Enabled check, so the disabled path also overwrites
        // the shared status on every Build call.
        _ingressStatus.MqttIngressEnabled = _mqttIngress.Enabled;
        _ingressStatus.MqttHost = _mqttIngress.Host;
        _ingressStatus.MqttPort = _mqttIngress.Port;
        _ingressStatus.MqttTopics = _mqttIngress.SubscribeTopics;

        if (!_mqttIngress.Enabled)
        {
            return new ConnectionChannelInfo
            {
                Name = "MQTT messages",
                Status = "Off",
                StatusBadgeClass = "badge-gray",
                Summary = "No MQTT broker configured. ZigBee bridges and MQTT triggers need a broker address at export or in settings.",
                Details = _manifest.MqttBrokerHost is { } broker
                    ? new[] { new ConnectionDetailRow("Studio broker", broker) }
                    : Array.Empty<ConnectionDetailRow>(),
            };
        }

        // MqttConnected is not assigned in this class; it is only read from the shared status
        // object.
        var connected = _ingressStatus.MqttConnected;
        return new ConnectionChannelInfo
        {
            Name = "MQTT messages",
            Status = connected ? "Listening" : "Connecting…",
            StatusBadgeClass = connected ? "badge-green" : "badge-yellow",
            Summary = connected
                ? "This agent listens for MQTT messages and can start workflows when they arrive."
                : "Trying to reach the MQTT broker. Check that it is running and reachable.",
            Details = new[]
            {
                new ConnectionDetailRow("Broker", $"{_mqttIngress.Host}:{_mqttIngress.Port}"),
                new ConnectionDetailRow("Topics", string.Join(", ", _mqttIngress.SubscribeTopics)),
            },
        };
    }

    /// <summary>
    /// Iterator method: it yields nothing when watching is disabled or has no routes, and at most
    /// six cards otherwise. AddRange in Build enumerates it immediately.
    /// </summary>
    private IEnumerable<ConnectionChannelInfo> BuildFileWatch()
    {
        if (!_fileWatch.Enabled || _fileWatch.Routes.Count == 0)
            yield break;

        foreach (var route in _fileWatch.Routes.Take(6))
        {
            yield return new ConnectionChannelInfo
            {
                Name = "File changes",
                Status = "Watching",
                StatusBadgeClass = "badge-green",
                Summary = "When files change in this folder, the agent can start a workflow.",
                Details = new[]
                {
                    new ConnectionDetailRow("Folder", route.Path),
                    new ConnectionDetailRow("Filter", route.Filter ?? "*"),
                    new ConnectionDetailRow("Workflow", route.WorkflowName ?? route.WorkflowId?.ToString() ?? "—"),
                },
            };
        }
    }

    private ConnectionChannelInfo BuildWorkflowTrigger(RuntimeDashboardService.WorkflowInfo wf)
    {
        // This is the fallback when there is no trigger config or the trigger type is blank. The
        // schedule flag alone picks "Scheduled" or "Manual", and this branch sets no detail rows.
        if (!wf.HasTrigger || string.IsNullOrWhiteSpace(wf.TriggerType))
        {
            return new ConnectionChannelInfo
            {
                Name = "Workflow start trigger",
                Status = wf.HasSchedule ? "Scheduled" : "Manual",
                StatusBadgeClass = "badge-gray",
                Summary = wf.HasSchedule
                    ? "This workflow starts on a schedule (see Schedule page)."
                    : "This workflow starts when you press Run or when an incoming message matches a route.",
            };
        }

        var label = FriendlyTriggerType(wf.TriggerType);
        return new ConnectionChannelInfo
        {
            Name = "Workflow start trigger",
            Status = "Active",
            StatusBadgeClass = "badge-blue",
            Summary = $"This workflow can also start automatically via {label}.",
            Details = new[] { new ConnectionDetailRow("Type", label) },
        };
    }

    /// <summary>
    /// Keys compare case-insensitively. Within each manifest, warnings are processed before graph
    /// nodes. A key first created from a warning keeps its hint, and later nodes only raise its
    /// StepCount, leaving ExampleStep unset. Once a node has created a key, later warnings for it
    /// are ignored. The result is sorted by display name.
    /// </summary>
    private IReadOnlyList<IntegrationSummary> DetectIntegrations()
    {
        var found = new Dictionary<string, IntegrationSummary>(StringComparer.OrdinalIgnoreCase);

        foreach (var manifest in _bundle.Workflows)
        {
            foreach (var warning in manifest.Warnings)
                TryAddWarningIntegration(found, warning);

            ScanGraphIntegrations(manifest.GraphJson, found);
            foreach (var childJson in manifest.ChildWorkflowGraphs.Values)
                ScanGraphIntegrations(childJson, found);
        }

        return found.Values.OrderBy(i => i.Name).ToList();
    }

    /// <summary>
    /// Expects a root object whose "nodes" array holds objects with a "data" object carrying string
    /// "nodeType" and optional "label". Invalid JSON, a non-array "nodes" or a non-string nodeType
    /// throws into the catch. That ends the scan of this graph, but nodes already counted stay in
    /// the dictionary.
    /// </summary>
    private void ScanGraphIntegrations(string graphJson, Dictionary<string, IntegrationSummary> found)
    {
        if (string.IsNullOrWhiteSpace(graphJson)) return;

        try
        {
            using var doc = JsonDocument.Parse(graphJson);
            if (!doc.RootElement.TryGetProperty("nodes", out var nodes)) return;

            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("data", out var data)) continue;
                var nodeType = data.TryGetProperty("nodeType", out var nt) ? nt.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(nodeType)) continue;

                var label = data.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "" : "";
                AddIntegrationFromNodeType(found, nodeType, label);
            }
        }
        catch
        {
            // invalid graph JSON — skip
        }
    }

    /// <summary>
    /// A node whose type maps to no key is ignored. The first node for a key supplies the example
    /// step label through the registry; each later node only increments the count.
    /// </summary>
    private void AddIntegrationFromNodeType(
        Dictionary<string, IntegrationSummary> found,
        string nodeType,
        string label)
    {
        var key = IntegrationKey(nodeType);
        if (key is null) return;

        if (found.TryGetValue(key, out var summary))
        {
            summary.StepCount++;
            return;
        }

        found[key] = new IntegrationSummary
        {
            Key = key,
            Name = IntegrationDisplayName(key),
            Icon = IntegrationIcon(key),
            StepCount = 1,
            ExampleStep = DashboardNodeLabels.StepLabel(_registry, nodeType, label),
        };
    }

    private static void TryAddWarningIntegration(
        Dictionary<string, IntegrationSummary> found,
        string warning)
    {
        // Splits at the first colon only, so "ZigBee: bridge missing" gives area "ZIGBEE" and key
        // "zigbee". A warning with no colon uses its whole text as the area. Unrecognised areas
        // and keys already present are skipped.
        var parts = warning.Split(':', 2);
        var area = parts[0].Trim().ToUpperInvariant();
        var key = area switch
        {
            "ZIGBEE" => "zigbee",
            "ZWAVE" => "zwave",
            "MATTER" => "matter",
            "CANBUS" or "CAN BUS" => "canbus",
            "MQTT" => "mqtt",
            "MODBUS" => "modbus",
            "OPC UA" or "OPCUA" => "opcua",
            "SCRIPT" => "script",
            _ => null,
        };
        if (key is null || found.ContainsKey(key)) return;

        found[key] = new IntegrationSummary
        {
            Key = key,
            Name = IntegrationDisplayName(key),
            Icon = IntegrationIcon(key),
            SetupHint = SimplifyWarning(warning),
        };
    }

    /// <summary>
    /// Prefix tests run in order before the substring tests. For example, "mqtt.kafkaBridge" maps
    /// to "mqtt", while "io.kafka.consumer" maps to "kafka" because that word may appear anywhere.
    /// Returning null makes the caller skip the node.
    /// </summary>
    private static string? IntegrationKey(string nodeType)
    {
        var lower = nodeType.ToLowerInvariant();
        if (lower.StartsWith("custom.")) return "custom";
        if (lower.StartsWith("script.")) return "script";
        if (lower.StartsWith("zigbee.")) return "zigbee";
        if (lower.StartsWith("zwave.")) return "zwave";
        if (lower.StartsWith("matter.")) return "matter";
        if (lower.StartsWith("canbus.")) return "canbus";
        if (lower.StartsWith("mqtt.")) return "mqtt";
        if (lower.StartsWith("modbustcp.") || lower.StartsWith("modbus.")) return "modbus";
        if (lower.StartsWith("opcua.")) return "opcua";
        if (lower.Contains("kafka")) return "kafka";
        if (lower.Contains("rabbitmq")) return "rabbitmq";
        if (lower.Contains("grpc")) return "grpc";
        return null;
    }

    /// <summary>
    /// Every key produced by IntegrationKey or TryAddWarningIntegration has a name here; any other
    /// key is shown as-is.
    /// </summary>
    private static string IntegrationDisplayName(string key) => key switch
    {
        "zigbee" => "ZigBee devices",
        "zwave" => "Z-Wave devices",
        "matter" => "Matter devices",
        "canbus" => "CAN bus",
        "mqtt" => "MQTT",
        "modbus" => "Modbus",
        "opcua" => "OPC UA",
        "script" => "JavaScript steps",
        "custom" => "Custom steps",
        "kafka" => "Kafka",
        "rabbitmq" => "RabbitMQ",
        "grpc" => "gRPC streams",
        _ => key,
    };

    /// <summary>
    /// Known keys use an icon of the same name; anything else gets the generic "connections" icon.
    /// </summary>
    private static string IntegrationIcon(string key) => key switch
    {
        "zigbee" => "zigbee",
        "zwave" => "zwave",
        "matter" => "matter",
        "canbus" => "canbus",
        "mqtt" => "mqtt",
        "modbus" => "modbus",
        "opcua" => "opcua",
        "script" => "script",
        "custom" => "custom",
        "kafka" => "kafka",
        "rabbitmq" => "rabbitmq",
        "grpc" => "grpc",
        _ => "connections",
    };

    /// <summary>
    /// Matching is on the lower-cased source, but an unmatched source is returned with its original
    /// casing, and a null source becomes "unknown".
    /// </summary>
    private static string FriendlySource(string? source) => source?.ToLowerInvariant() switch
    {
        "mqtt" => "MQTT",
        "http" => "web",
        "file" => "file",
        _ => source ?? "unknown",
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "crontrigger" does not map to "a timer" and is
    /// humanized instead.
    /// </summary>
    private static string FriendlyTriggerType(string triggerType) => triggerType switch
    {
        "MqttEventTrigger" => "MQTT messages",
        "WebhookTrigger" => "webhook calls",
        "CronTrigger" => "a timer",
        "CanBusMessageReceivedTrigger" => "CAN bus messages",
        "KafkaEventTrigger" => "Kafka messages",
        "RabbitMqEventTrigger" => "RabbitMQ messages",
        "GrpcStreamEventTrigger" => "gRPC streams",
        "LoRaWanEventTrigger" => "LoRaWAN events",
        "FileChangedTrigger" => "file changes",
        "EmailReceivedTrigger" => "incoming email",
        "BarcodeScanTrigger" => "barcode scans",
        _ => HumanizeTrigger(triggerType),
    };

    /// <summary>
    /// The suffix is removed case-insensitively, so "BacnetTrigger" becomes "Bacnet events". A name
    /// without the suffix just gets " events" appended.
    /// </summary>
    private static string HumanizeTrigger(string t)
    {
        if (t.EndsWith("Trigger", StringComparison.OrdinalIgnoreCase))
            t = t[..^"Trigger".Length];
        return t + " events";
    }

    /// <summary>
    /// Takes the trimmed text after the first colon, or the whole warning untrimmed if it has no
    /// colon. Text longer than 220 characters is cut to 217 characters plus an ellipsis, so a
    /// 300-character body becomes 218 characters.
    /// </summary>
    private static string SimplifyWarning(string warning)
    {
        var idx = warning.IndexOf(':');
        var body = idx >= 0 ? warning[(idx + 1)..].Trim() : warning;
        if (body.Length > 220) body = body[..217] + "…";
        return body;
    }

    /// <summary>
    /// Produces one note per integration that has a non-blank hint, keeping the integrations'
    /// sorted order.
    /// </summary>
    private static IReadOnlyList<SetupNote> BuildSetupNotes(IReadOnlyList<IntegrationSummary> integrations)
    {
        var notes = new List<SetupNote>();
        foreach (var i in integrations)
        {
            if (!string.IsNullOrWhiteSpace(i.SetupHint))
                notes.Add(new SetupNote { Title = i.Name, Body = i.SetupHint! });
        }
        return notes;
    }
}
