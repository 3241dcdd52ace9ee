/*
 * Decides from three JSON strings (trigger config, schedule, graph) whether a workflow runs in the
 * background or only when ingress starts it. HasBackgroundExecution checks for an active schedule
 * first, then the trigger config's typeId against one fixed set, then each graph trigger node type
 * against a second set. IsIngressOnly negates that result and also rejects any graph trigger node
 * other than trigger.manual. A JsonException in any parser is logged at debug level and mapped to
 * a fallback value; for schedules that fallback is "active".
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Core.Events;

/// <summary>
/// Single shared classifier for "is this workflow ingress-only?" used by Studio
/// (event console) and Core (sync with bindings, manual /api/run validation).
/// </summary>
public static class IngressWorkflowClassifier
{
    /// <summary>
    /// NullLogger discards every entry, so the debug calls in this class produce no output.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _log = NullLogger.Instance;

    /// <summary>
    /// Ordinal comparison means typeIds must match case exactly; for example, "crontrigger" is not
    /// treated as background.
    /// </summary>
    private static readonly HashSet<string> BackgroundTriggerTypeIds = new(StringComparer.Ordinal)
    {
        "WebhookTrigger",
        "CronTrigger",
        "MqttEventTrigger",
        "KafkaEventTrigger",
        "LoRaWanEventTrigger",
        "RabbitMqEventTrigger",
        "GrpcStreamEventTrigger",
        "BarcodeScanTrigger",
        "FileChangedTrigger",
        "EmailReceivedTrigger",
        "GpioEdgeTrigger",
        "on_device_health_changed"
    };

    /// <summary>
    /// Members without the "trigger." prefix, such as gpio.edge, are still collected by
    /// GetGraphTriggerNodeTypes because it checks this set as well.
    /// </summary>
    private static readonly HashSet<string> BackgroundTriggerNodeTypes = new(StringComparer.Ordinal)
    {
        "trigger.webhook",
        "trigger.cron",
        "trigger.mqtt",
        "trigger.kafka",
        "trigger.lorawan",
        "trigger.rabbitmq",
        "trigger.grpc",
        "trigger.deviceHealth",
        "trigger.fileChanged",
        "trigger.emailReceived",
        "gpio.edge"
    };

    public static string ExtractTriggerTypeId(string? triggerConfigJson)
    {
        if (string.IsNullOrWhiteSpace(triggerConfigJson))
        {
            return string.Empty;
        }

        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(triggerConfigJson);
            // Returns the typeId string, or empty when the property is missing or its value is
            // JSON null.
            return root.TryGetProperty("typeId", out var typeIdEl)
                ? typeIdEl.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[IngressWorkflowClassifier] Malformed trigger config JSON.");
            return string.Empty;
        }
    }

    public static bool HasActiveSchedule(string? scheduleJson)
    {
        if (string.IsNullOrWhiteSpace(scheduleJson))
        {
            return false;
        }

        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(scheduleJson);
            // Only an explicit enabled:false disables the schedule; a missing property, true or
            // any other value counts as active, so "{}" returns true.
            return !(root.TryGetProperty("enabled", out var enabledEl) && enabledEl.ValueKind == JsonValueKind.False);
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[IngressWorkflowClassifier] Malformed schedule JSON — treating as active.");
            // Unparseable schedule text counts as active, the opposite of the blank-input case,
            // which returns false.
            return true;
        }
    }

    public static IReadOnlyList<string> GetGraphTriggerNodeTypes(string? graphJson)
    {
        if (string.IsNullOrWhiteSpace(graphJson))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var doc = JsonDocument.Parse(graphJson);
            // A graph with no "nodes" property yields no trigger types; nodes lacking data or
            // data.nodeType are skipped below.
            if (!doc.RootElement.TryGetProperty("nodes", out var nodesEl))
            {
                return Array.Empty<string>();
            }

            var triggerTypes = new List<string>();
            foreach (var node in nodesEl.EnumerateArray())
            {
                if (!node.TryGetProperty("data", out var dataEl))
                {
                    continue;
                }

                if (!dataEl.TryGetProperty("nodeType", out var nodeTypeEl))
                {
                    continue;
                }

                // A JSON null nodeType becomes empty, which neither has the prefix nor appears in
                // the set, so it is not collected.
                var nodeType = nodeTypeEl.GetString() ?? string.Empty;
                // Nodes whose type starts with "trigger." are collected, along with any other
                // node type in the background node set such as "gpio.edge".
                if (nodeType.StartsWith("trigger.", StringComparison.Ordinal)
                    || BackgroundTriggerNodeTypes.Contains(nodeType))
                {
                    triggerTypes.Add(nodeType);
                }
            }

            // Duplicates are kept, in the order the nodes appear.
            return triggerTypes;
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[IngressWorkflowClassifier] Malformed graph JSON when scanning trigger nodes.");
            return Array.Empty<string>();
        }
    }

    public static bool HasBackgroundExecution(string? triggerConfigJson, string? scheduleJson, string? graphJson)
    {
        // The checks short-circuit, so the graph is parsed only if neither the schedule nor the
        // typeId decides the result.
        if (HasActiveSchedule(scheduleJson))
        {
            return true;
        }

        var typeId = ExtractTriggerTypeId(triggerConfigJson);
        // A blank or malformed trigger config yields an empty typeId, which is never in the set.
        if (BackgroundTriggerTypeIds.Contains(typeId))
        {
            return true;
        }

        foreach (var sourceType in GetGraphTriggerNodeTypes(graphJson))
        {
            // Only listed node types count; trigger.manual is collected from the graph but is not
            // background.
            if (BackgroundTriggerNodeTypes.Contains(sourceType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ingress-only: no active schedule or background trigger (config or graph node),
    /// and no graph trigger nodes other than manual ones.
    /// </summary>
    public static bool IsIngressOnly(string? triggerConfigJson, string? scheduleJson, string? graphJson)
    {
        if (HasBackgroundExecution(triggerConfigJson, scheduleJson, graphJson))
        {
            return false;
        }

        // The graph is scanned a second time here; any collected trigger type other than
        // trigger.manual makes the workflow not ingress-only, even if it is outside the background
        // set.
        foreach (var nodeType in GetGraphTriggerNodeTypes(graphJson))
        {
            if (!string.Equals(nodeType, "trigger.manual", StringComparison.Ordinal))
            {
                return false;
            }
        }

        // A workflow with no graph trigger nodes at all, and no background execution, counts as
        // ingress-only.
        return true;
    }
}
