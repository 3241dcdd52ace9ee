using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Core.Dashboard;

/// <summary>
/// Overlays user-modified schema field values onto a workflow JSON before execution.
/// The workflow JSON on disk is never mutated; a deep-copied in-memory copy is returned.
/// </summary>
public static class DashboardConfigMerger
{
    /// <summary>
    /// Deep-copies <paramref name="graphJson"/> and applies each entry in
    /// <paramref name="overlay"/> as a setting override on the matching node.
    /// Entries for other workflows (keyed by different <c>workflowId</c>) are silently ignored.
    /// When <paramref name="schema"/> is supplied, only entries whose field ID appears in the
    /// schema are applied, and overlay values are coerced to their declared types
    /// (boolean, number); otherwise they are kept as strings.
    /// </summary>
    public static string ApplyOverlay(
        string graphJson,
        int workflowId,
        DashboardConfigOverlay overlay,
        DashboardConfigSchema? schema)
    {
        // Nothing to apply, so the input string is returned as it is, with no parse and no
        // re-serialise.
        if (overlay.Values.Count == 0 || string.IsNullOrWhiteSpace(graphJson))
            return graphJson;

        JsonNode? root;
        // A graph that will not parse is passed through as it is, not treated as an error.
        try { root = JsonNode.Parse(graphJson); }
        catch (JsonException) { return graphJson; }

        // The graph must be an object with a "nodes" array, or it is returned unchanged.
        if (root is not JsonObject graph || graph["nodes"] is not JsonArray nodes)
            return graphJson;

        // Split overlay entries into "our workflow" entries indexed by fieldId-portion
        // e.g. "16:node-abc:volume" → nodeId="node-abc", settingKey="volume"
        var mine = new Dictionary<string, (string NodeId, string SettingKey, string Raw)>(
            StringComparer.Ordinal);
        // The prefix holds its trailing colon, so workflow 1 does not match keys of workflow 16.
        var prefix = $"{workflowId}:";
        var allowedFieldIds = schema is null
            ? null
            : new HashSet<string>(schema.Fields.Select(f => f.FieldId), StringComparer.Ordinal);
        foreach (var (fieldId, raw) in overlay.Values)
        {
            if (!fieldId.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // With a schema, only field IDs it declares get through, so ad-hoc keys are dropped.
            if (allowedFieldIds is not null && !allowedFieldIds.Contains(fieldId)) continue;
            var rest = fieldId[prefix.Length..];
            // split on the first ':' after the workflow prefix
            var colon = rest.IndexOf(':');
            // Rejects keys with no colon and keys whose node ID is empty. The setting key may
            // itself hold colons: "16:n1:a:b" gives node "n1" and key "a:b".
            if (colon < 1) continue;
            mine[fieldId] = (
                NodeId:     rest[..colon],
                SettingKey: rest[(colon + 1)..],
                Raw:        raw);
        }

        foreach (var nodeEntry in nodes)
        {
            if (nodeEntry is not JsonObject node) continue;
            // GetValue<string> throws if "id" is not a JSON string.
            var nodeId = node["id"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(nodeId)) continue;

            // Nodes with no "data" object are skipped even when overrides target them.
            if (node["data"] is not JsonObject data) continue;
            // A missing settings object is created here, but attached only if an override is
            // written.
            var settings = data["settings"] as JsonObject ?? new JsonObject();
            bool dirty = false;

            // Every node checks the whole filtered set, so the cost grows as nodes times entries.
            foreach (var (_, (matchNodeId, settingKey, raw)) in mine)
            {
                if (!matchNodeId.Equals(nodeId, StringComparison.Ordinal)) continue;
                // The field ID is rebuilt from its parts so the schema lookup in CoerceValue uses
                // the same key.
                settings[settingKey] = CoerceValue(raw, $"{workflowId}:{nodeId}:{settingKey}", schema);
                dirty = true;
            }

            if (dirty) data["settings"] = settings;
        }

        // Serialises the changed copy, and the input string is left untouched.
        return root.ToJsonString();
    }

    // Convert a string overlay value to a correctly-typed JsonNode based on schema.
    // Falls back to raw string when schema is absent or the type is unknown.
    private static JsonNode CoerceValue(string raw, string fieldId, DashboardConfigSchema? schema)
    {
        // Linear search per value. With no schema or no matching field, the value stays a string.
        var field = schema?.Fields.FirstOrDefault(f =>
            f.FieldId.Equals(fieldId, StringComparison.Ordinal));

        var uiType = field?.Schema.TryGetValue("uiType", out var ui) == true ? ui?.ToString() : null;
        var jsonType = field?.Schema.TryGetValue("type", out var jt) == true ? jt?.ToString() : null;

        // A bool that fails to parse, e.g. "yes", falls through and is stored as a string.
        if (uiType == "toggle" || uiType == "boolean" || jsonType == "boolean")
            if (bool.TryParse(raw, out var b)) return JsonValue.Create(b)!;

        if (uiType == "number" || jsonType == "number" || jsonType == "integer")
        {
            // Tries integer before double, so "72" becomes 72 and "72.5" becomes 72.5. Both parse
            // in the invariant culture.
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return JsonValue.Create(l)!;
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return JsonValue.Create(d)!;
        }

        return JsonValue.Create(raw)!;
    }
}
