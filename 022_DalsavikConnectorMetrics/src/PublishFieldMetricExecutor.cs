/*
 * Reads a number at a dotted field path from the step input, or from the trigger payload when
 * there is no input, and enqueues it as a metric sample. The lookup serializes the input to JSON
 * and tries several variants of the path. It also descends into string values that themselves hold
 * JSON, and falls back to an envelope whose payload is a JSON string. Tags start from tagsJson and
 * then take a "device" tag from deviceTagField or the topic fields. Dry run returns the computed
 * values without enqueueing.
 */
using System.Globalization;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Metrics;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Metrics;

public sealed class PublishFieldMetricExecutor : CapabilityExecutor
{
    private readonly IMetricStore _metrics;
    /// <summary>
    /// When no agent context is given, the sample's AgentId is null.
    /// </summary>
    private readonly MetricAgentContext? _agent;

    public PublishFieldMetricExecutor(IMetricStore metrics, MetricAgentContext? agent = null)
    {
        _metrics = metrics;
        _agent = agent;
    }

    public override string ConnectorId => "metrics";
    public override string CapabilityId => "publishField";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        // The trigger payload is used only when ResolveInput yields null.
        var input = ResolveInput(node, ctx) ?? ctx.TriggerPayload;
        var name = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("name")?.ToString(), input, ctx, ct);
        // The default applies only to null. An empty path makes Navigate return the whole root, so
        // only an input that is itself a number or a numeric string, such as "4.6", then succeeds.
        var fieldPath = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("fieldPath")?.ToString(), input, ctx, ct) ?? "payload.power";
        var unit = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("unit")?.ToString(), input, ctx, ct);
        var deviceTagField = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("deviceTagField")?.ToString(), input, ctx, ct);
        var tagsRaw = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("tagsJson")?.ToString(), input, ctx, ct) ?? "{}";

        if (string.IsNullOrWhiteSpace(name))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Metric name is required.");

        if (!TryGetNumber(input, fieldPath, out var value))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Could not read a number from field '{fieldPath}'. Check MQTT payload / Zigbee attributes (e.g. power, energy).");

        // Keys are case-insensitive, so a "Device" entry from tagsJson and the later "device" tag
        // share one slot, and the later write replaces it.
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        MergeTags(tags, tagsRaw);
        // If deviceTagField is blank, or its value is missing or blank, "topic" and then
        // "mqttTopic" are tried. If none is found, any device tag from tagsJson stays.
        if (!string.IsNullOrWhiteSpace(deviceTagField) && TryGetString(input, deviceTagField, out var tagVal))
            tags["device"] = SimplifyDeviceTag(tagVal!);
        else if (TryGetString(input, "topic", out var topicVal) || TryGetString(input, "mqttTopic", out topicVal))
            tags["device"] = SimplifyDeviceTag(topicVal!);

        var tagsJson = JsonSerializer.Serialize(tags);

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { name, value, unit, fieldPath, tags = tagsJson, dryRun = true });

        // The timestamp is always the time of this run. WorkflowId is set only for positive ids.
        var sample = new MetricSample
        {
            Name = name.Trim(),
            Value = value,
            Unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim(),
            TagsJson = tagsJson,
            TimestampUtc = DateTime.UtcNow,
            WorkflowId = ctx.WorkflowId > 0 ? ctx.WorkflowId.ToString(CultureInfo.InvariantCulture) : null,
            RunId = ctx.RunId,
            AgentId = _agent?.AgentId
        };
        _metrics.Enqueue(sample);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { name, value, unit, fieldPath, tags = tagsJson, published = true });
    }

    /// <summary>
    /// Keeps the last segment of a slash path with at least two non-empty segments. For example,
    /// "home/plugs/kitchen" becomes "kitchen", while "/kitchen" has one segment and is returned
    /// unchanged.
    /// </summary>
    private static string SimplifyDeviceTag(string raw)
    {
        var parts = raw.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^1] : raw;
    }

    /// <summary>
    /// Accepts a JSON number, or a string parsed as an invariant-culture float. For example,
    /// {"payload":{"power":"4.6"}} with path "payload.power" gives 4.6. Booleans, objects and null
    /// fail.
    /// </summary>
    private static bool TryGetNumber(object? input, string path, out double value)
    {
        value = 0;
        if (input is null || !TryGetElement(input, path, out var el)) return false;
        return el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetDouble(out value),
            JsonValueKind.String => double.TryParse(el.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value),
            _ => false
        };
    }

    private static bool TryGetString(object? input, string path, out string? value)
    {
        value = null;
        if (input is null || !TryGetElement(input, path, out var el)) return false;
        // A non-string value is rendered by ToString, so the number 12 becomes "12" and an object
        // becomes its raw JSON text.
        value = el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryGetElement(object input, string path, out JsonElement el)
    {
        el = default;
        try
        {
            // A string input is parsed as JSON text itself. Text that is not JSON throws, and the
            // catch below turns that into false.
            var json = input is string s ? s : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            // The candidates are the path as given, the path with a "payload." prefix, and the
            // path with every "payload." removed, without duplicates. For example, "power" tries
            // "power" then "payload.power", and "payload.power" tries "payload.power" then
            // "power".
            foreach (var candidatePath in new[] { path, path.StartsWith("payload.", StringComparison.OrdinalIgnoreCase) ? path : "payload." + path, path.Replace("payload.", "", StringComparison.OrdinalIgnoreCase) }.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Cloned, as the element must outlive the document disposed below.
                if (Navigate(doc.RootElement, candidatePath, out el)) { el = el.Clone(); return true; }
            }
            // Bindings often resolve to an outer envelope { topic, payload: "{\"power\":4.6}" }
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("payload", out var pl) &&
                pl.ValueKind == JsonValueKind.String)
            {
                // This is reached only after no candidate matched. An inner string that is not
                // JSON throws and ends in the outer catch.
                using var inner = JsonDocument.Parse(pl.GetString()!);
                var rel = path.Replace("payload.", "", StringComparison.OrdinalIgnoreCase);
                if (!Navigate(inner.RootElement, rel, out el)) return false;
                el = el.Clone();
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An empty path returns the root itself. At each segment, a string value is parsed as JSON
    /// first, so "payload.power" works when payload is "{\"power\":4.6}". The parsed element is
    /// cloned so it no longer depends on that document.
    /// </summary>
    private static bool Navigate(JsonElement root, string path, out JsonElement el)
    {
        el = root;
        if (string.IsNullOrWhiteSpace(path)) return true;
        // Segments are trimmed and empty ones dropped, so "payload..power" and "payload. power"
        // both mean "payload.power".
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                try { el = JsonDocument.Parse(el.GetString()!).RootElement.Clone(); }
                catch { return false; }
            }
            // Only object properties are followed, so a segment over an array or a number fails
            // the whole lookup.
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(segment, out el))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Copies each top-level property into tags, overwriting existing keys. Values go through
    /// ToString, so numbers become their text and nested objects their JSON. Blank input, invalid
    /// JSON and non-object roots add nothing.
    /// </summary>
    private static void MergeTags(Dictionary<string, string> tags, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (var prop in doc.RootElement.EnumerateObject())
                tags[prop.Name] = prop.Value.ToString();
        }
        catch
        {
            // ignore
        }
    }
}
