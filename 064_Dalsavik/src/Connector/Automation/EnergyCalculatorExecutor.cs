/*
 * Keeps a running kilowatt-hour total for each device by multiplying each power reading, in
 * kilowatts, by the hours since that device's previous reading. ExtractNumber and ExtractField
 * walk a dotted JSON path to pull out the reading and the device key. Totals live in a static
 * dictionary shared by every instance. Each entry has its own lock, so concurrent readings for one
 * key update it one at a time.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Calculates cumulative energy consumption (kWh) from streaming power telemetry.
/// Integrates the current power over the time since the previous sample, with per-workflow-node state tracking.
///
/// Settings:
/// - powerField: JSON field for instantaneous power in watts (default: "power")
/// - keyField: field used to identify the device (default: "deviceId")
/// - costPerKwh: optional cost rate for cost estimation
/// - currency: currency label for cost (default: EUR)
///
/// Pass-through code node fan-out example:
/// <code>
/// const { power, deviceId } = input;
/// return [
///   { json: { ...input, _route: 'hot'  } },   // → Branch 0: load balancing
///   { json: { ...input, _route: 'cost' } },   // → Branch 1: cost accumulation
/// ];
/// </code>
/// Both EnergyCalculator nodes receive the same power reading independently.
/// State is keyed by "{workflowId}:{nodeId}:{deviceKey}".
/// </summary>
public sealed class EnergyCalculatorExecutor : CapabilityExecutor
{
    public override string ConnectorId    => "automation";
    public override string CapabilityId   => "energyCalculator";

    // State bounded to 5000 entries — eviction happens automatically on overflow
    private static readonly ConcurrentDictionary<string, EnergyState> _states = new();

    private sealed class EnergyState
    {
        public readonly object Lock = new();
        public DateTime StartedAt   = DateTime.UtcNow;
        /// <summary>
        /// Seeded with the creation time, so a device's first reading spans zero hours and adds no
        /// energy.
        /// </summary>
        public DateTime LastTimestamp;
        public double LastPowerW;
        public double TotalKwh;
        public double PeakPowerW;
        public int SampleCount;
    }

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s            = node.Settings;
        var powerField   = s.GetValueOrDefault("powerField")?.ToString() ?? "power";
        var keyField     = s.GetValueOrDefault("keyField")?.ToString() ?? "deviceId";
        // Missing, unparseable, zero or negative rates all become 0, which leaves the cost fields
        // out of the result.
        var costPerKwh   = double.TryParse(s.GetValueOrDefault("costPerKwh")?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var cpkwh) && cpkwh > 0
                            ? cpkwh : 0.0;
        var currency     = s.GetValueOrDefault("currency")?.ToString() ?? "EUR";

        var input = ResolveInput(node, ctx);

        // Test runs return zeros before any state is looked up or created, so they never change
        // real totals.
        if (ctx.ExecutionMode == ExecutionMode.TestRun)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { totalKwh = 0, incrementKwh = 0, peakPowerW = 0,
                      sampleCount = 0, __dryRun = true, passThrough = input }));

        var currentPowerW = ExtractNumber(input, powerField);
        // A missing or non-numeric reading still returns Ok, with an error field, and stored
        // totals stay unchanged.
        if (currentPowerW == null)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { error = $"Could not extract numeric power value from field '{powerField}'",
                      passThrough = input }));

        // If the input has no key field, every reading for this node shares one total under the
        // node's own ID.
        var deviceKey = ExtractField(input, keyField) ?? node.NodeId;
        var stateKey  = $"{ctx.WorkflowId}:{node.NodeId}:{deviceKey}";

        // Evict when storage limit is reached
        if (_states.Count > 5000)
        {
            // Past 5000 entries, a quarter of the keys are dropped in the dictionary's enumeration
            // order; a dropped device starts again from zero.
            foreach (var k in _states.Keys.Take(_states.Count / 4).ToList())
                _states.TryRemove(k, out _);
        }

        var now   = DateTime.UtcNow;
        var state = _states.GetOrAdd(stateKey, _ => new EnergyState { LastTimestamp = now });
        var increment = 0.0;

        lock (state.Lock)
        {
            // Gaps of 24 hours or more, and zero or negative spans, add no energy, but the
            // timestamp still moves forward below, so the next reading measures from this one.
            var elapsedHours = (now - state.LastTimestamp).TotalHours;
            if (elapsedHours > 0 && elapsedHours < 24)  // guard against very large first-run gaps
            {
                // Watts become kilowatts, times hours: 1500 W read 10 minutes after the previous
                // sample gives 1.5 × 1/6 = 0.25 kWh. The current reading is applied to the whole
                // gap.
                increment = (currentPowerW.Value / 1000.0) * elapsedHours;
                state.TotalKwh += increment;
            }
            state.LastPowerW  = currentPowerW.Value;
            state.LastTimestamp = now;
            state.SampleCount++;
            if (currentPowerW.Value > state.PeakPowerW) state.PeakPowerW = currentPowerW.Value;

            // Built inside the lock, so the reported totals match this reading's update even when
            // readings for the same key arrive at once.
            var result = new Dictionary<string, object?>
            {
                ["deviceKey"]        = deviceKey,
                ["currentPowerW"]    = currentPowerW.Value,
                ["energyKwh"]        = Math.Round(state.TotalKwh, 4),
                ["incrementKwh"]     = Math.Round(increment, 6),
                ["peakPowerW"]       = state.PeakPowerW,
                ["sampleCount"]      = state.SampleCount,
                ["monitoringSince"]  = state.StartedAt,
                ["passThrough"]      = input
            };

            if (costPerKwh > 0)
            {
                // Cost is the running total times the rate; for example, 2.5 kWh at 0.30 gives
                // 0.75.
                result["estimatedCost"] = Math.Round(state.TotalKwh * costPerKwh, 2);
                result["currency"]      = currency;
                result["costPerKwh"]    = costPerKwh;
            }

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result));
        }
    }

    /// <summary>
    /// Returns the number at the dotted path, or at the root when the path is empty. It accepts
    /// JSON numbers and also strings such as "1,500" that parse as invariant-culture floats. A
    /// missing segment, a non-object step or invalid JSON gives null.
    /// </summary>
    private double? ExtractNumber(object? input, string fieldPath)
    {
        if (input is null) return null;
        try
        {
            var json   = input is string str ? str : System.Text.Json.JsonSerializer.Serialize(input);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var element = doc.RootElement;

            if (!string.IsNullOrEmpty(fieldPath))
            {
                foreach (var part in fieldPath.Split('.'))
                {
                    if (element.ValueKind == System.Text.Json.JsonValueKind.Object &&
                        element.TryGetProperty(part, out var p))
                        element = p;
                    else return null;
                }
            }

            if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetDouble(out var d)) return d;
            if (double.TryParse(element.GetRawText().Trim('"'),
                    System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture, out var raw)) return raw;
        }
        catch (System.Text.Json.JsonException ex) { Logger.LogDebug(ex, "[automation.energyCalculator] Numeric field parse failed."); }
        return null;
    }

    /// <summary>
    /// Walks the path the same way as ExtractNumber and returns the final element as text: strings
    /// unquoted, other kinds as JSON. An empty path, a missing segment or invalid JSON gives null.
    /// </summary>
    private string? ExtractField(object? input, string fieldPath)
    {
        if (input is null || string.IsNullOrEmpty(fieldPath)) return null;
        try
        {
            var json = input is string str ? str : System.Text.Json.JsonSerializer.Serialize(input);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var element = doc.RootElement;
            foreach (var part in fieldPath.Split('.'))
            {
                if (element.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    element.TryGetProperty(part, out var p))
                    element = p;
                else return null;
            }
            return element.ToString();
        }
        catch (System.Text.Json.JsonException ex) { Logger.LogDebug(ex, "[automation.energyCalculator] Field extraction JSON parse failed."); return null; }
    }
}
