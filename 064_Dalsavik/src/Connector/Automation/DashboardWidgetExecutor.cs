/*
 * Builds a dashboard widget description from a workflow node's settings and its resolved input.
 * ExecuteAsync reads each setting, falling back to a default when it is missing. It then resolves
 * the step input and hands it to ExtractValue, which picks one value out by a dotted path. The
 * description is written as a JSON string into the shared context variables, and a similar object
 * is returned as the step output.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Automation;

public sealed class DashboardWidgetExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "dashboardWidget";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = node.Settings;

        // ── Resolve settings ──────────────────────────────────────────────────
        string widgetId    = settings.GetValueOrDefault("widgetId")?.ToString() ?? node.NodeId;
        string widgetType  = settings.GetValueOrDefault("widgetType")?.ToString() ?? "gauge";
        string label       = settings.GetValueOrDefault("label")?.ToString() ?? node.Label;
        string valueField  = settings.GetValueOrDefault("valueField")?.ToString() ?? "";
        string unit        = settings.GetValueOrDefault("unit")?.ToString() ?? "";
        // minValue and maxValue stay strings and are never parsed, so non-numeric settings pass
        // into the descriptor unchanged.
        string minValue    = settings.GetValueOrDefault("minValue")?.ToString() ?? "0";
        string maxValue    = settings.GetValueOrDefault("maxValue")?.ToString() ?? "100";
        string color       = settings.GetValueOrDefault("color")?.ToString() ?? "#059669";

        // ── Resolve input ─────────────────────────────────────────────────────
        object? input = ResolveInput(node, ctx);

        // Extract the value from input — optionally drill into a JSON property
        object? resolvedValue = ExtractValue(input, valueField);

        // ── Build widget descriptor and store it in the context variables bag ──
        var widgetDescriptor = new Dictionary<string, object?>
        {
            ["widgetId"]   = widgetId,
            ["widgetType"] = widgetType,
            ["label"]      = label,
            ["value"]      = resolvedValue,
            ["unit"]       = unit,
            ["minValue"]   = minValue,
            ["maxValue"]   = maxValue,
            ["color"]      = color,
            ["updatedAt"]  = DateTime.UtcNow.ToString("O"),
            ["workflowId"] = ctx.WorkflowId,
        };

        // Store in the variables dict under a reserved key prefix
        string descriptorKey = $"__widget_{widgetId}";
        // The key is "__widget_" plus widgetId, which falls back to the node id, so two nodes with
        // the same widgetId overwrite each other's entry.
        ctx.Variables[descriptorKey] = JsonSerializer.Serialize(widgetDescriptor);

        // UpdatedAt comes from a separate DateTime.UtcNow call, so it can differ slightly from the
        // descriptor's updatedAt; this output also carries the raw input.
        var data = new
        {
            WidgetId   = widgetId,
            WidgetType = widgetType,
            Label      = label,
            Value      = resolvedValue,
            Unit       = unit,
            UpdatedAt  = DateTime.UtcNow,
            Input      = input
        };

        // A missing or unreadable field never fails the step; it only yields a null Value.
        return Task.FromResult(StepOutcome.Ok(
            node.NodeId, node.NodeType, node.Label,
            data));
    }

    /// <summary>
    /// Optionally drills into a JSON-shaped input object using dot notation.
    /// e.g. "temperature" pulls input["temperature"]; "metrics.cpu" pulls input["metrics"]["cpu"].
    /// If valueField is empty the raw input is returned unchanged.
    /// </summary>
    private object? ExtractValue(object? input, string fieldPath)
    {
        if (input is null) return null;
        if (string.IsNullOrEmpty(fieldPath)) return input;

        try
        {
            // A string input is parsed as JSON text itself, so a plain string such as "hot" throws
            // JsonException and yields null; other objects are serialized first.
            var json = input is string s ? s : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            var el = doc.RootElement;

            foreach (var key in fieldPath.Split('.'))
            {
                // Arrays are not indexed, so "items.0" returns null; for "metrics.cpu" on
                // {"metrics":{"cpu":42}} the walk reaches {"cpu":42}, then 42.
                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out var next))
                    return null;
                el = next;
            }

            // A number becomes a double (42 gives 42.0); a JSON string returns its text unquoted,
            // and an object or array returns its raw JSON.
            return el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out double d) ? d : (object?)el.ToString();
        }
        catch (JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.dashboardWidget] Field extraction JSON parse failed.");
            return null;
        }
    }
}
