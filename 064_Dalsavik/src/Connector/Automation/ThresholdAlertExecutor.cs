using System.Text.Json;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Evaluates a numeric value against warning and critical thresholds.
/// Emits the value with threshold status metadata: NORMAL / WARNING / CRITICAL.
/// If stopOnCritical=true, fails the step when value is in CRITICAL zone,
/// causing the trigger's IfError connections to handle the alert.
///
/// Configuration:
///   fieldPath      = JSON path of the numeric field (e.g. "reading.tempF")
///   warnHigh       = Upper warning threshold
///   criticalHigh   = Upper critical threshold
///   warnLow        = Lower warning threshold
///   criticalLow    = Lower critical threshold
///   unit           = Unit label appended to output (e.g. "degF")
///   stopOnCritical = "true" to fail the pipeline on CRITICAL
/// </summary>
public sealed class ThresholdAlertExecutor : CapabilityExecutor
{
    public override string ConnectorId    => "automation";
    public override string CapabilityId   => "thresholdAlert";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;

        // A missing or non-numeric threshold becomes null and that bound is skipped entirely.
        double? Num(string key) =>
            double.TryParse(s.GetValueOrDefault(key)?.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : (double?)null;

        var fieldPath      = s.GetValueOrDefault("fieldPath")?.ToString()      ?? string.Empty;
        var unit           = s.GetValueOrDefault("unit")?.ToString()           ?? string.Empty;
        // Only the exact lower-case string "true" enables stopping; "True" does not.
        var stopOnCritical = s.GetValueOrDefault("stopOnCritical")?.ToString() == "true";

        var input      = ResolveInput(node, ctx);
        var criticalHi = Num("criticalHigh");
        var warnHi     = Num("warnHigh");
        var warnLo     = Num("warnLow");
        var criticalLo = Num("criticalLow");

        var value = ExtractNumber(input, fieldPath);
        if (value == null)
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Could not extract numeric value from field '{fieldPath}'."));

        // A failed extraction ends the step before zoning, so a missing field fails even when
        // stopOnCritical is off.
        var zone = DetermineZone(value.Value, criticalHi, warnHi, warnLo, criticalLo);

        var result = new
        {
            value      = value.Value,
            unit,
            zone,
            thresholds = new { criticalHigh = criticalHi, warnHigh = warnHi,
                               warnLow = warnLo, criticalLow = criticalLo },
            input
        };

        // Without stopOnCritical a CRITICAL zone still succeeds and is only reported through the
        // zone field.
        if (stopOnCritical && zone == "CRITICAL")
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"CRITICAL threshold: {value.Value}{unit}"));

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result));
    }

    // Uses the JsonElement directly so a numeric string such as "112" still parses
    // instead of being lost.
    private double? ExtractNumber(object? input, string fieldPath)
    {
        try
        {
            var json    = input as string ?? System.Text.Json.JsonSerializer.Serialize(input);
            var element = System.Text.Json.JsonDocument.Parse(json).RootElement;

            // Path segments here match property names exactly, with no upper-case retry, so
            // "reading.tempF" will not find a property serialized as "Reading".
            if (!string.IsNullOrWhiteSpace(fieldPath))
                foreach (var part in fieldPath.Split('.'))
                    if (element.ValueKind != System.Text.Json.JsonValueKind.Object
                        || !element.TryGetProperty(part, out element)) return null;

            // Example: a JSON number 112 and a JSON string "112" both yield 112.0; true or an
            // object yields null.
            return element.ValueKind == System.Text.Json.JsonValueKind.Number
                ? element.GetDouble()
                : double.TryParse(element.ToString(),
                      System.Globalization.NumberStyles.Any,
                      System.Globalization.CultureInfo.InvariantCulture,
                      out var v) ? v : (double?)null;
        }
        catch (System.Text.Json.JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.thresholdAlert] Field extraction JSON parse failed.");
            return null;
        }
    }

    private static string DetermineZone(
        double v, double? cH, double? wH, double? wL, double? cL)
    {
        // Critical bounds are checked before warning ones, and the boundaries are inclusive: with
        // criticalHigh=100 and warnHigh=90, 100 is CRITICAL, 95 is WARNING and 89 is NORMAL.
        if (cH.HasValue && v >= cH.Value) return "CRITICAL";
        if (cL.HasValue && v <= cL.Value) return "CRITICAL";
        if (wH.HasValue && v >= wH.Value) return "WARNING";
        if (wL.HasValue && v <= wL.Value) return "WARNING";
        return "NORMAL";
    }
}
