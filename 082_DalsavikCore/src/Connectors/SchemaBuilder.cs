/*
 * Converts setting definitions into a JSON-Schema-shaped tree of dictionaries that
 * System.Text.Json can serialize. BuildSettingsSchema emits one property per setting, keyed by its
 * Name. Each property mixes standard keys (type, title, description, default, enum) with UI hints
 * such as uiType, group, secret and visibleWhen, and the names of required settings are collected
 * into a required array. BuildOpenSchema returns an object schema with no properties, so it places
 * no limit on config keys.
 */
using System.Text.Json;

namespace Dalsavik.Core.Connectors;

/// <summary>Builds a JSON Schema object from a list of SettingDefinitions.</summary>
public static class SchemaBuilder
{
    /// <summary>
    /// Returns a JSON-Schema-compatible dictionary (serializable with System.Text.Json)
    /// ready to be stored in CapabilityContract.ConfigSchema.
    /// </summary>
    public static Dictionary<string, object> BuildSettingsSchema(IEnumerable<SettingDefinition> settings)
    {
        var properties = new Dictionary<string, object>();
        var required = new List<string>();

        foreach (var s in settings)
        {
            // The description falls back from HelpText to Placeholder to an empty string, so the
            // key is present on every property.
            var prop = new Dictionary<string, object>
            {
                ["title"] = s.Label,
                ["description"] = s.HelpText ?? s.Placeholder ?? string.Empty,
                ["uiType"] = s.Type,
            };

            // A string default set here can be overwritten by the switch below, because the toggle
            // and boolean cases replace it with a bool.
            if (s.DefaultValue is not null) prop["default"] = s.DefaultValue;
            if (s.IsSecret) prop["secret"] = true;
            if (s.RuntimeConfigurable) prop["runtimeConfigurable"] = true;
            if (!string.IsNullOrWhiteSpace(s.Group)) prop["group"] = s.Group!;
            if (s.VisibleWhen is { Count: > 0 }) prop["visibleWhen"] = s.VisibleWhen;
            // actionLabel and actionVisibleWhen are written only when an actionCapability is
            // present; without one they are dropped even if set.
            if (!string.IsNullOrWhiteSpace(s.ActionCapability))
            {
                prop["actionCapability"] = s.ActionCapability!;
                if (!string.IsNullOrWhiteSpace(s.ActionLabel)) prop["actionLabel"] = s.ActionLabel!;
                if (s.ActionVisibleWhen is { Count: > 0 }) prop["actionVisibleWhen"] = s.ActionVisibleWhen;
            }

            // A Type not listed here, such as "text", falls to default and becomes a plain string,
            // while uiType keeps the original Type value.
            switch (s.Type)
            {
                case "number":
                    prop["type"] = "number";
                    break;

                case "toggle":
                case "boolean":
                    prop["type"] = "boolean";
                    prop["uiType"] = "toggle";
                    // Only the exact string "true" gives true. "True", "1" or a null DefaultValue
                    // all give false, and the default key is always set for these two types.
                    prop["default"] = s.DefaultValue == "true";
                    break;

                case "select":
                    prop["type"] = "string";
                    // The enum key is written only when options exist, but enumLabels is always
                    // written, as an empty map when Options is null. ToDictionary throws if two
                    // options share a Value.
                    if (s.Options is { Count: > 0 })
                        prop["enum"] = s.Options.Select(o => o.Value).ToArray<object>();
                    prop["enumLabels"] = (s.Options ?? []).ToDictionary(o => o.Value, o => (object)o.Label);
                    break;

                case "textarea":
                    prop["type"] = "string";
                    prop["uiMultiline"] = true;
                    break;

                // secret is forced to true for password fields even when IsSecret is false.
                case "password":
                    prop["type"] = "string";
                    prop["format"] = "password";
                    prop["secret"] = true;
                    break;

                default:
                    prop["type"] = "string";
                    break;
            }

            // A later setting with the same Name replaces the earlier property, yet required may
            // then list that name twice.
            properties[s.Name] = prop;
            if (s.Required) required.Add(s.Name);
        }

        var schema = new Dictionary<string, object>
        {
            ["type"] = "object",
            ["properties"] = properties,
        };
        // When no setting is required, the required key is left out rather than emitted as an
        // empty array.
        if (required.Count > 0)
            schema["required"] = required.ToArray<object>();

        return schema;
    }

    /// <summary>
    /// Returns a fully open schema for connectors that should not restrict config keys.
    /// </summary>
    public static Dictionary<string, object> BuildOpenSchema(string description = "") =>
        new()
        {
            ["type"] = "object",
            ["description"] = description,
        };
}
