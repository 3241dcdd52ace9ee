/*
 * Builds one list of dashboard-configurable fields from every workflow's schema JSON in the bundle
 * and pairs it with a stored overlay of string values keyed by FieldId. GetMergedSchema is
 * recomputed on each call, so every public member reparses all schemas. Effective values take the
 * overlay entry when present and otherwise the field's CurrentValue rendered as text. SaveOverlay
 * normalises and validates a submitted value set against the merged schema and replaces the whole
 * overlay only when every check passes. PrepareGraphForExecution hands one workflow's own schema,
 * plus the full overlay, to DashboardConfigMerger.
 */
using System.Text.Json;
using Dalsavik.Core.Dashboard;

namespace Dalsavik.Runtime.Dashboard;

public sealed class RuntimeDashboardConfigService
{
    /// <summary>
    /// Case-insensitive matching lets schema JSON bind whatever casing its property names use.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly RuntimeBundleManifest _bundle;
    private readonly DashboardConfigStore _store;

    public RuntimeDashboardConfigService(RuntimeBundleManifest bundle, DashboardConfigStore store)
    {
        _bundle = bundle;
        _store = store;
    }

    /// <summary>
    /// Reparses every workflow schema on each read.
    /// </summary>
    public bool HasConfigurableFields => GetMergedSchema().Fields.Count > 0;

    public DashboardConfigSchema GetMergedSchema()
    {
        var fields = new List<DashboardConfigField>();
        foreach (var wf in _bundle.Workflows)
        {
            // A blank or malformed schema comes back null and adds no fields, so one bad workflow
            // does not break the merge. FieldIds are expected to be unique across workflows, since
            // SaveOverlay builds a dictionary keyed by them.
            var schema = DeserializeSchema(wf.DashboardConfigSchemaJson);
            if (schema?.Fields is { Count: > 0 })
                fields.AddRange(schema.Fields);
        }

        return new DashboardConfigSchema { Fields = fields };
    }

    public DashboardConfigView GetView()
    {
        var schema = GetMergedSchema();
        var overlay = _store.Get();
        // Every schema field gets an entry, even one the overlay lacks; overlay keys that are not
        // schema fields are left out.
        var effective = BuildEffectiveValues(schema, overlay);
        return new DashboardConfigView
        {
            Schema = schema,
            Overlay = overlay,
            EffectiveValues = effective
        };
    }

    /// <summary>
    /// If the stored overlay is empty but the bundle has configurable fields,
    /// seed the overlay from the exported field values.
    /// </summary>
    public void SeedOverlayFromExportIfEmpty()
    {
        var overlay = _store.Get();
        // Any stored value at all blocks seeding, so seeding happens at most once unless the
        // overlay is emptied.
        if (overlay.Values.Count > 0)
            return;

        var schema = GetMergedSchema();
        if (schema.Fields.Count == 0)
            return;

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in schema.Fields)
            values[field.FieldId] = FormatValue(field.CurrentValue) ?? string.Empty;

        _store.Save(new DashboardConfigOverlay { Values = values });
    }

    public string PrepareGraphForExecution(int workflowId, string graphJson)
    {
        var wf = FindWorkflow(workflowId);
        // An unknown workflowId yields null here, and the merger then receives a null schema.
        var schema = DeserializeSchema(wf?.DashboardConfigSchemaJson);
        var overlay = _store.Get();
        return DashboardConfigMerger.ApplyOverlay(graphJson, workflowId, overlay, schema);
    }

    public (bool Ok, string? Error) SaveOverlay(Dictionary<string, string> values)
    {
        var schema = GetMergedSchema();
        if (schema.Fields.Count == 0)
            return (false, "No configurable fields are defined for this agent.");

        // Used only to reject submitted keys that match no field.
        var byField = schema.Fields.ToDictionary(f => f.FieldId, f => f, StringComparer.Ordinal);
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var field in schema.Fields)
        {
            values.TryGetValue(field.FieldId, out var v);
            // A missing key and an explicit null take the same default path.
            if (v == null)
            {
                var ui = field.Schema.TryGetValue("uiType", out var uiObj) ? uiObj?.ToString() : null;
                // A toggle with no submitted value is stored as "false", whatever its exported
                // value.
                if (ui == "toggle")
                    v = "false";
                else
                    v = FormatValue(field.CurrentValue);
            }

            v ??= string.Empty;

            // Whitespace-only counts as empty for required fields.
            if (IsRequired(field) && string.IsNullOrWhiteSpace(v))
                return (false, $"{field.NodeLabel} — {GetTitle(field)} is required.");

            // Validation sees the untrimmed value, so " true" fails the toggle check while " 5"
            // still parses as a number.
            if (!ValidateField(field, v))
                return (false, $"{field.NodeLabel} — {GetTitle(field)} has an invalid value.");

            normalized[field.FieldId] = v.Trim();
        }

        // Runs after the field loop, so an invalid known field is reported before an unknown key;
        // nothing is saved on either error.
        foreach (var key in values.Keys)
        {
            if (!byField.ContainsKey(key))
                return (false, $"Unknown configuration field: {key}");
        }

        _store.Save(new DashboardConfigOverlay { Values = normalized });
        return (true, null);
    }

    private RuntimeManifest? FindWorkflow(int workflowId)
        => _bundle.Workflows.FirstOrDefault(w => w.WorkflowId == workflowId);

    private static DashboardConfigSchema? DeserializeSchema(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<DashboardConfigSchema>(json, JsonOpts);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Dictionary<string, string> BuildEffectiveValues(DashboardConfigSchema schema, DashboardConfigOverlay overlay)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in schema.Fields)
        {
            // An overlay entry wins even when it is an empty string.
            if (overlay.Values.TryGetValue(f.FieldId, out var o))
                dict[f.FieldId] = o;
            else
                dict[f.FieldId] = FormatValue(f.CurrentValue) ?? string.Empty;
        }

        return dict;
    }

    /// <summary>
    /// JSON strings lose their quotes, numbers keep their raw text (1.50 stays "1.50"), and objects
    /// or arrays come back as raw JSON text.
    /// </summary>
    private static string? FormatValue(object? value)
    {
        return value switch
        {
            null => null,
            bool b => b ? "true" : "false",
            JsonElement el => el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => el.GetRawText(),
                _ => el.GetRawText()
            },
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Only a real boolean true or a JSON true marks a field required; the string "true" does not.
    /// </summary>
    private static bool IsRequired(DashboardConfigField field)
        => field.Schema.TryGetValue("required", out var r) && (r is true || r is JsonElement { ValueKind: JsonValueKind.True });

    private static string GetTitle(DashboardConfigField field)
        => field.Schema.TryGetValue("title", out var t) ? t?.ToString() ?? field.SettingKey : field.SettingKey;

    /// <summary>
    /// An enum constraint applies only to select fields, and the type checks follow it, so a select
    /// field that is also numeric must pass both. Fields with no recognised type accept any text.
    /// </summary>
    private static bool ValidateField(DashboardConfigField field, string value)
    {
        var uiType = field.Schema.TryGetValue("uiType", out var uiObj) ? uiObj?.ToString() : null;
        var jsonType = field.Schema.TryGetValue("type", out var tObj) ? tObj?.ToString() : null;

        if (uiType == "select" && field.Schema.TryGetValue("enum", out var enumObj))
        {
            // An enum that is neither a JSON array nor a list of objects gives null, which leaves
            // the value unrestricted; null entries compare as empty strings.
            HashSet<string>? allowed = enumObj switch
            {
                JsonElement el when el.ValueKind == JsonValueKind.Array =>
                    el.EnumerateArray().Select(e => e.GetString() ?? "").ToHashSet(StringComparer.Ordinal),
                IEnumerable<object> list =>
                    list.Select(o => o?.ToString() ?? "").ToHashSet(StringComparer.Ordinal),
                _ => null
            };

            if (allowed != null && !allowed.Contains(value))
                return false;
        }

        // Parsing uses the current culture's number format.
        if (uiType == "number" || jsonType is "number" or "integer")
            return double.TryParse(value, out _);

        if (uiType == "toggle" || jsonType == "boolean")
            return value is "true" or "false";

        return true;
    }
}
