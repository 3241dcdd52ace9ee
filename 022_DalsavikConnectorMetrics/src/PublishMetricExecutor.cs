/*
 * Publishes one metric sample. The value comes from the value setting, or else from the step input
 * itself, and tags and an optional timestamp come from settings. A valid sample is enqueued to the
 * metric store, except in dry run, where it is only returned.
 */
using System.Globalization;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Metrics;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Metrics;

public sealed class PublishMetricExecutor : CapabilityExecutor
{
    private readonly IMetricStore _metrics;
    /// <summary>
    /// When no agent context is given, the sample's AgentId is null.
    /// </summary>
    private readonly MetricAgentContext? _agent;

    public PublishMetricExecutor(IMetricStore metrics, MetricAgentContext? agent = null)
    {
        _metrics = metrics;
        _agent = agent;
    }

    public override string ConnectorId => "metrics";
    public override string CapabilityId => "publish";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var name = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("name")?.ToString(), input, ctx, ct);
        var valueRaw = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("value")?.ToString(), input, ctx, ct);
        var unit = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("unit")?.ToString(), input, ctx, ct);
        var tagsRaw = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("tagsJson")?.ToString(), input, ctx, ct) ?? "{}";
        var tsRaw = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("timestamp")?.ToString(), input, ctx, ct);

        if (string.IsNullOrWhiteSpace(name))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Metric name is required.");

        // Fails only when neither the resolved setting nor the input yields a number (see
        // TryParseValue).
        if (!TryParseValue(valueRaw, input, out var value))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Metric value must be a number.");

        // Invalid or non-object tag text is replaced by "{}" rather than failing the step.
        var tagsJson = NormalizeTagsJson(tagsRaw);
        var ts = DateTime.UtcNow;
        // With RoundtripKind, a value carrying "Z" or an offset is converted exactly. A value
        // without zone information has Unspecified kind, which ToUniversalTime treats as local
        // time. Text that cannot be parsed leaves the current time in place without failing.
        if (!string.IsNullOrWhiteSpace(tsRaw) &&
            DateTime.TryParse(tsRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedTs))
            ts = parsedTs.ToUniversalTime();

        // Dry run returns the resolved sample fields but enqueues nothing.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { name, value, unit, tags = tagsJson, timestamp = ts, dryRun = true });

        var sample = new MetricSample
        {
            Name = name.Trim(),
            Value = value,
            Unit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim(),
            TagsJson = tagsJson,
            TimestampUtc = ts,
            WorkflowId = ctx.WorkflowId > 0 ? ctx.WorkflowId.ToString(CultureInfo.InvariantCulture) : null,
            RunId = ctx.RunId,
            AgentId = _agent?.AgentId
        };
        _metrics.Enqueue(sample);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { name, value, unit, tags = tagsJson, timestamp = ts, published = true });
    }

    /// <summary>
    /// The setting is tried first, then typed numeric input, then string input. For example, raw
    /// "1,5" fails because NumberStyles.Float does not allow thousands separators, so an int input
    /// of 3 gives 3.
    /// </summary>
    private static bool TryParseValue(string? raw, object? input, out double value)
    {
        if (!string.IsNullOrWhiteSpace(raw) &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;

        if (input is double d) { value = d; return true; }
        if (input is float f) { value = f; return true; }
        if (input is int i) { value = i; return true; }
        if (input is long l) { value = l; return true; }
        if (input is decimal m) { value = (double)m; return true; }
        if (input is string str && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;

        value = 0;
        return false;
    }

    /// <summary>
    /// The original text is returned trimmed, not re-serialized, so key order and spacing are kept.
    /// Arrays, scalars and invalid JSON all become "{}".
    /// </summary>
    private static string NormalizeTagsJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "{}";
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? raw.Trim() : "{}";
        }
        catch
        {
            return "{}";
        }
    }

}
