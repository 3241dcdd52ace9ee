/*
 * Rewrites broker hosts in an exported workflow graph so that MQTT and Zigbee nodes pointing at a
 * local loopback broker use the given remote host instead. It parses the graph with JsonNode and
 * walks nodes[].data. It sets "mqttHost" on zigbee.* nodes and "host" on mqtt.* nodes, but only
 * when MqttBrokerHostResolver reports the current value as loopback, then serializes the graph
 * compactly. Blank, unparseable or node-less input is returned unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalsavik.Connectors.Infrastructure;

namespace Dalsavik.Api.Services.Export;

internal static class ExportGraphBrokerPatcher
{
    private static readonly HashSet<string> ZigBeePrefixes = new(StringComparer.OrdinalIgnoreCase) { "zigbee." };
    private static readonly HashSet<string> MqttPrefixes = new(StringComparer.OrdinalIgnoreCase) { "mqtt." };

    internal static string RewriteLocalBrokerHosts(string graphJson, string remoteBrokerHost)
    {
        if (string.IsNullOrWhiteSpace(graphJson) || string.IsNullOrWhiteSpace(remoteBrokerHost))
            return graphJson;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(graphJson);
        }
        catch (JsonException)
        {
            // Malformed JSON is passed through as it is instead of failing the export.
            return graphJson;
        }

        if (root?["nodes"] is not JsonArray nodes)
            return graphJson;

        foreach (var node in nodes)
        {
            if (node?["data"] is not JsonObject data)
                continue;

            var nodeType = data["nodeType"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(nodeType))
                continue;

            // A typed node without a settings object gets an empty "settings" added even when no
            // patch follows, so non-broker nodes can change shape too.
            if (!data.TryGetPropertyValue("settings", out var settingsNode) || settingsNode is not JsonObject settings)
            {
                settings = new JsonObject();
                data["settings"] = settings;
            }

            // Zigbee is tested first, so a type matching both prefixes gets only the mqttHost
            // patch.
            if (MatchesPrefix(nodeType, ZigBeePrefixes))
                PatchSetting(settings, "mqttHost", remoteBrokerHost);
            else if (MatchesPrefix(nodeType, MqttPrefixes))
                PatchSetting(settings, "host", remoteBrokerHost);
        }

        // Whenever a nodes array exists the graph is re-serialized without indentation, so the
        // original formatting is lost even if nothing was patched.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    private static void PatchSetting(JsonObject settings, string key, string remoteBrokerHost)
    {
        var current = settings[key]?.GetValue<string>();
        // A host that is not local loopback is left as the user configured it.
        if (!MqttBrokerHostResolver.IsLocalLoopback(current))
            return;

        settings[key] = remoteBrokerHost;
    }

    private static bool MatchesPrefix(string nodeType, HashSet<string> prefixes)
    {
        foreach (var prefix in prefixes)
        {
            if (nodeType.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
