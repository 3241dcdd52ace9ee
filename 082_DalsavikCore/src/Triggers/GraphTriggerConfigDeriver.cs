/*
 * Picks the trigger registration JSON for a workflow, keeping a stored config when it parses and
 * names a non-blank typeId and otherwise building one from the graph. Derivation scans the graph's
 * nodes array for the first node whose data.nodeType maps to a trigger id. It copies that node's
 * settings into a flat dictionary and serializes them together with the id. Malformed JSON in the
 * stored config falls through to derivation, and malformed graph JSON yields null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dalsavik.Core.Triggers;

/// <summary>
/// Derives trigger registration settings from a workflow graph when the stored
/// <c>TriggerConfigJson</c> is missing or empty.
/// </summary>
public static class GraphTriggerConfigDeriver
{
    public static string? Resolve(string? triggerConfigJson, string? graphJson)
    {
        // Blank text and a literal `{}` after trimming go straight to derivation, and so does
        // stored JSON without a usable typeId, such as `{"typeId":""}`.
        if (!string.IsNullOrWhiteSpace(triggerConfigJson) &&
            !string.Equals(triggerConfigJson.Trim(), "{}", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(triggerConfigJson);
                if (doc.RootElement.TryGetProperty("typeId", out var typeId)
                    && !string.IsNullOrWhiteSpace(typeId.GetString()))
                {
                    // The stored string is returned exactly as given, not re-serialized.
                    return triggerConfigJson;
                }
            }
            catch (JsonException)
            {
                // fall through to graph derivation
            }
        }

        return TryDeriveJson(graphJson);
    }

    public static string? TryDeriveJson(string? graphJson)
    {
        if (string.IsNullOrWhiteSpace(graphJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(graphJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("nodes", out var nodes))
            {
                return null;
            }

            // Nodes are checked in array order and the first mapped one returns at once, so any
            // later trigger nodes are ignored.
            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("data", out var data)
                    || !data.TryGetProperty("nodeType", out var nodeTypeEl))
                {
                    continue;
                }

                var nodeType = nodeTypeEl.GetString();
                if (string.IsNullOrWhiteSpace(nodeType)
                    || !NodeTypeToTriggerId.TryGetValue(nodeType, out var triggerId))
                {
                    continue;
                }

                // Because keys ignore case, settings named Expression and expression collapse into
                // one entry, and the later one in the JSON wins.
                var settings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                if (data.TryGetProperty("settings", out var settingsEl) && settingsEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in settingsEl.EnumerateObject())
                    {
                        // Numbers become long when they fit and double otherwise, so 5 stays an
                        // integer and 2.5 a double; objects and arrays are kept as their raw JSON
                        // text.
                        settings[prop.Name] = prop.Value.ValueKind switch
                        {
                            JsonValueKind.String => prop.Value.GetString(),
                            JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : prop.Value.GetDouble(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Null => null,
                            _ => prop.Value.GetRawText(),
                        };
                    }
                }

                // A cron node that has only cronExpression also gets that value under expression,
                // while an existing expression is left untouched.
                if (string.Equals(triggerId, "CronTrigger", StringComparison.Ordinal)
                    && !settings.ContainsKey("expression")
                    && settings.TryGetValue("cronExpression", out var cron))
                {
                    settings["expression"] = cron;
                }

                // Produces {"typeId":"CronTrigger","config":{...}}, the shape of stored configs that
                // the trigger hosts read.
                return JsonSerializer.Serialize(new { typeId = triggerId, config = settings });
            }
        }
        catch (JsonException)
        {
            return null;
        }

        // Reached when no node maps to a trigger id, leaving nothing to register.
        return null;
    }

    /// <summary>
    /// Lookup ignores case, so trigger.CRON also maps to CronTrigger, and node types missing from
    /// this table never produce a config.
    /// </summary>
    private static readonly Dictionary<string, string> NodeTypeToTriggerId = new(StringComparer.OrdinalIgnoreCase)
    {
        ["trigger.mqtt"] = "MqttEventTrigger",
        ["trigger.cron"] = "CronTrigger",
        ["trigger.webhook"] = "WebhookTrigger",
        ["trigger.kafka"] = "KafkaEventTrigger",
        ["trigger.lorawan"] = "LoRaWanEventTrigger",
        ["trigger.rabbitmq"] = "RabbitMqEventTrigger",
        ["trigger.grpc"] = "GrpcStreamEventTrigger",
        ["trigger.fileChanged"] = "FileChangedTrigger",
        ["trigger.emailReceived"] = "EmailReceivedTrigger",
        ["trigger.deviceHealth"] = "on_device_health_changed",
        ["gpio.edge"] = "GpioEdgeTrigger",
    };
}
