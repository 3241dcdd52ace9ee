using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Dashboard;

/// <summary>
/// Builds a <see cref="DashboardConfigSchema"/> and an empty <see cref="DashboardConfigOverlay"/>
/// from a workflow's saved graph JSON (and optional inlined child workflow graphs).
/// </summary>
public static class DashboardConfigSchemaBuilder
{
    /// <summary>
    /// Parses <paramref name="graphJson"/> directly without a database connection.
    /// Child workflow graphs can be supplied via <paramref name="childGraphs"/>
    /// (workflowId → graphJson) so that <c>sub-flow</c> children's config nodes are included.
    /// </summary>
    public static DashboardConfigSchema Build(
        int workflowId,
        string graphJson,
        IReadOnlyDictionary<int, string>? childGraphs,
        INodeRegistry registry)
    {
        // Parent fields come first, then child workflows in the dictionary's order.
        var fields = new List<DashboardConfigField>();
        fields.AddRange(ExtractFields(workflowId, graphJson, registry));

        if (childGraphs is not null)
        {
            // Each child keeps its own workflow ID, so its field IDs carry that child's prefix.
            foreach (var (cwid, cgraph) in childGraphs)
                fields.AddRange(ExtractFields(cwid, cgraph, registry));
        }

        return new DashboardConfigSchema { Fields = fields };
    }

    // UI types that do not make sense as runtime-configurable controls.
    private static readonly HashSet<string> SkipUiTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "fieldPath", "printer-select", "zigbee-device-select",
        "matter-endpoint", "workflow-picker", "device-picker",
        "json-editor", "code-editor", "expression-editor", "password"
    };

    // Well-known setting keys that should never be exposed regardless of schema flags.
    private static readonly HashSet<string> SkipSettingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "childWorkflowId", "workflowId", "code", "sourceCode",
        "javascript", "jsCode", "expression", "script"
    };

    /// <summary>
    /// Parses a single workflow's <paramref name="graphJson"/> and returns one
    /// <see cref="DashboardConfigField"/> per qualifying (nodeId × settingKey) pair.
    /// </summary>
    public static List<DashboardConfigField> ExtractFields(
        int workflowId,
        string graphJson,
        INodeRegistry registry)
    {
        var fields = new List<DashboardConfigField>();
        if (string.IsNullOrWhiteSpace(graphJson)) return fields;

        try
        {
            // A malformed graph yields the fields gathered so far, via the catch below.
            using var doc = JsonDocument.Parse(graphJson);
            var root = doc.RootElement;
            // EnumerateArray below throws InvalidOperationException if "nodes" is not an array,
            // and that exception is not caught.
            if (!root.TryGetProperty("nodes", out var nodesEl)) return fields;

            foreach (var nodeEl in nodesEl.EnumerateArray())
            {
                if (!nodeEl.TryGetProperty("data", out var dataEl)) continue;

                // A missing or null ID or type makes the node skipped, since both form the field
                // identity.
                var nodeId   = nodeEl.TryGetProperty("id",       out var idEl)   ? idEl.GetString()   ?? "" : "";
                var nodeType = dataEl.TryGetProperty("nodeType",  out var ntEl)  ? ntEl.GetString()   ?? "" : "";
                if (string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(nodeType)) continue;

                // A null label falls back to the node type.
                var label = dataEl.TryGetProperty("label", out var lblEl) ? lblEl.GetString() ?? nodeType : nodeType;

                Dictionary<string, JsonElement>? instanceSettings = null;
                // A settings value that is not an object is ignored, as though absent.
                if (dataEl.TryGetProperty("settings", out var settEl) && settEl.ValueKind == JsonValueKind.Object)
                    instanceSettings = settEl.EnumerateObject()
                        .ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);

                var definition = registry.Get(nodeType);
                // Node types the registry does not know give no fields.
                if (definition is null) continue;

                // ToDictionary throws on duplicate setting names within one definition.
                var settingDefs   = definition.Settings.ToDictionary(s => s.Name, s => s, StringComparer.Ordinal);
                var schemaProps   = ReadSchemaProperties(definition.SettingsSchema);

                // Iterate union of setting-def keys and schema-property keys
                var keys = new HashSet<string>(settingDefs.Keys, StringComparer.Ordinal);
                // Keys found only in the instance settings are included too, but with no def or
                // schema property they fail IsConfigurable.
                keys.UnionWith(schemaProps.Keys);
                if (instanceSettings is not null)
                    keys.UnionWith(instanceSettings.Keys);

                foreach (var settingKey in keys)
                {
                    // Skips sensitive or structural keys before any schema flag is consulted.
                    if (SkipSettingKeys.Contains(settingKey)) continue;

                    settingDefs.TryGetValue(settingKey, out var settingDef);
                    schemaProps.TryGetValue(settingKey, out var propSchema);

                    // An explicit runtimeConfigurable flag on the def or schema overrides these
                    // skip rules.
                    if (!IsConfigurable(settingDef, propSchema)) continue;

                    var fieldSchema = BuildFieldSchema(settingDef, propSchema);
                    // Fields with no schema fragment are left out, as the dashboard could not
                    // render them.
                    if (fieldSchema.Count == 0) continue;

                    object? currentValue = null;
                    if (instanceSettings is not null &&
                        instanceSettings.TryGetValue(settingKey, out var el))
                        currentValue = JsonElementToObject(el);

                    // A setting-def default wins over a schema "default".
                    var defaultValue = settingDef?.DefaultValue
                        ?? (propSchema?.TryGetValue("default", out var d) == true ? d : null);

                    // DefaultValue prefers the saved instance value, so it matches CurrentValue.
                    fields.Add(new DashboardConfigField
                    {
                        WorkflowId   = workflowId,
                        NodeId       = nodeId,
                        NodeType     = nodeType,
                        NodeLabel    = label,
                        SettingKey   = settingKey,
                        Schema       = fieldSchema,
                        DefaultValue = currentValue ?? defaultValue,
                        CurrentValue = currentValue ?? defaultValue,
                    });
                }
            }
        }
        catch (JsonException) { /* skip unparseable graph */ }

        return fields;
    }

    // ---------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------

    private static bool IsConfigurable(
        SettingDefinition? settingDef,
        Dictionary<string, object>? propSchema)
    {
        // An explicit opt-in comes first and beats the secret, password and skip checks below.
        if (settingDef?.RuntimeConfigurable == true) return true;

        if (propSchema is not null &&
            propSchema.TryGetValue("runtimeConfigurable", out var rc) &&
            rc is bool rcBool && rcBool)
            return true;

        // When a setting def exists, its verdict is final and schema-only flags are not read.
        if (settingDef is not null)
        {
            if (settingDef.IsSecret) return false;
            if (settingDef.Type.Equals("password", StringComparison.OrdinalIgnoreCase)) return false;
            if (SkipUiTypes.Contains(settingDef.Type)) return false;
            if (SkipSettingKeys.Contains(settingDef.Name)) return false;
            return true;
        }

        // Keys with neither a def nor a schema property are never configurable.
        if (propSchema is null) return false;

        // secret flag in schema
        if (propSchema.TryGetValue("secret", out var sec) && sec is bool s && s) return false;

        // Check uiType in property
        if (propSchema.TryGetValue("uiType", out var ut))
        {
            var uiType = ut?.ToString() ?? "";
            // A schema with no uiType passes and is treated as configurable.
            if (SkipUiTypes.Contains(uiType)) return false;
        }

        return true;
    }

    /// <summary>
    /// A schema property, when present and non-empty, is copied as it is. Otherwise the fragment is
    /// generated from the setting def.
    /// </summary>
    private static Dictionary<string, object> BuildFieldSchema(
        SettingDefinition? settingDef,
        Dictionary<string, object>? propSchema)
    {
        // Copied so later edits to a field's schema do not change the registry's definition.
        if (propSchema is not null && propSchema.Count > 0)
            return new Dictionary<string, object>(propSchema);

        if (settingDef is null) return new Dictionary<string, object>();

        // Build from SchemaBuilder using the single-setting schema
        var schema = SchemaBuilder.BuildSettingsSchema(new[] { settingDef });
        if (schema.TryGetValue("properties", out var propsObj) &&
            propsObj is Dictionary<string, object> props &&
            props.TryGetValue(settingDef.Name, out var propObj) &&
            propObj is Dictionary<string, object> prop)
        {
            var result = new Dictionary<string, object>(prop);
            // Marks "required" on the property itself, since there is no parent object to list it
            // in.
            if (settingDef.Required) result["required"] = true;
            return result;
        }

        return new Dictionary<string, object>();
    }

    private static Dictionary<string, Dictionary<string, object>> ReadSchemaProperties(
        Dictionary<string, object> settingsSchema)
    {
        var result = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        // Handles both in-memory dictionaries and JsonElement forms of "properties".
        if (!settingsSchema.TryGetValue("properties", out var propsObj)) return result;

        if (propsObj is Dictionary<string, object> propsDict)
        {
            foreach (var (key, val) in propsDict)
                if (val is Dictionary<string, object> propSchema)
                    result[key] = propSchema;
            return result;
        }

        if (propsObj is JsonElement propsEl && propsEl.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in propsEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                // Values deserialise as JsonElement, so the "secret" and "runtimeConfigurable"
                // bool checks do not match them.
                var propSchema = JsonSerializer.Deserialize<Dictionary<string, object>>(
                    prop.Value.GetRawText()) ?? new Dictionary<string, object>();
                result[prop.Name] = propSchema;
            }
        }

        return result;
    }

    /// <summary>
    /// Integers become long and other numbers double. Arrays and objects are kept as raw JSON text.
    /// </summary>
    private static object? JsonElementToObject(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt64(out var l) ? (object)l : el.GetDouble(),
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        JsonValueKind.Null   => null,
        _                    => el.GetRawText(),
    };
}
