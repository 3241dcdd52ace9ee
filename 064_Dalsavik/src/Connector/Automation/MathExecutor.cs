using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Globalization;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// automation.math
///
/// Performs arithmetic operations on two numeric values extracted from the
/// input JSON payload or from hardcoded constants.
///
/// INPUT:
///   leftField   current value of field at this path (e.g. "result.temperature")
///               OR leave blank to use the whole input as a number
///   rightField  value at this path for right operand (or leave blank to use rightValue)
///   outputField field name to write result into in the output object
///
/// OUTPUT:
///   With passThrough, the original payload's fields with the result field added/updated;
///   otherwise an object holding only the result field.
///
/// SETTINGS:
///   operation    add | subtract | multiply | divide | modulo | abs | negate |
///                round | floor | ceil | min | max | clamp | percentage
///   leftField    string — JSON path for left operand (optional)
///   rightField   string — JSON path for right operand (optional)
///   rightValue   double — constant right operand if no rightField (default 0)
///   min          double — lower clamp bound (clamp only)
///   max          double — upper clamp bound (clamp only)
///   outputField  string — field name to write result into (default "result")
///   precision    int    — decimal places to round to (default: auto)
///   passThrough  bool   — include original payload in output (default: true)
///
/// EXAMPLE:
///   operation: "subtract", leftField: "vitals.pressure", rightValue: 0.04,
///   outputField: "adjustedPressure", precision: 4
/// </summary>
public sealed class MathExecutor : CapabilityExecutor
{
    // ── Writer identity ───────────────────────────────────────────────────────
    public override string ConnectorId  => "automation";
    /// <summary>
    /// Both the operands and the result are doubles, so very large integer values lose precision.
    /// </summary>
    public override string CapabilityId => "math";

    // ── Execute ───────────────────────────────────────────────────────────────
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings    = node.Settings;
        var operation   = settings.GetValueOrDefault("operation")?.ToString() ?? "add";
        var leftField   = settings.GetValueOrDefault("leftField")?.ToString() ?? string.Empty;
        var rightField  = settings.GetValueOrDefault("rightField")?.ToString() ?? string.Empty;
        // The constant is parsed with the invariant culture, so "0.04" always means four
        // hundredths.
        var rightValue  = double.TryParse(settings.GetValueOrDefault("rightValue")?.ToString(),
                              NumberStyles.Float, CultureInfo.InvariantCulture, out var rv) ? rv : 0.0;
        var clampMin    = double.TryParse(settings.GetValueOrDefault("min")?.ToString(),
                              NumberStyles.Float, CultureInfo.InvariantCulture, out var cmin) ? cmin : (double?)null;
        var clampMax    = double.TryParse(settings.GetValueOrDefault("max")?.ToString(),
                              NumberStyles.Float, CultureInfo.InvariantCulture, out var cmax) ? cmax : (double?)null;
        var outputField = string.IsNullOrWhiteSpace(settings.GetValueOrDefault("outputField")?.ToString())
                              ? "result" : settings["outputField"]!.ToString()!;
        // A negative precision makes Math.Round throw; the catch below turns that into a user
        // failure.
        var precision   = int.TryParse(settings.GetValueOrDefault("precision")?.ToString(), out var prec) ? prec : (int?)null;
        // Only the exact text "false" turns pass-through off.
        var passThrough = settings.GetValueOrDefault("passThrough")?.ToString() != "false";
        var input       = ResolveInput(node, ctx);

        try
        {
            // ── Extract operands ──────────────────────────────────────────────
            double left  = ExtractDouble(input, leftField);
            // The right operand is read even for one-operand operations, so a rightField that is
            // missing still fails the step.
            double right = string.IsNullOrWhiteSpace(rightField)
                           ? rightValue
                           : ExtractDouble(input, rightField);

            // ── Compute ───────────────────────────────────────────────────────
            double result = operation switch
            {
                "add"        => left + right,
                "subtract"   => left - right,
                "multiply"   => left * right,
                "divide"     => right != 0 ? left / right : throw new DivideByZeroException("Division by zero."),
                "modulo"     => right != 0 ? left % right : throw new DivideByZeroException("Modulo by zero."),
                "abs"        => Math.Abs(left),
                "negate"     => -left,
                "round"      => precision.HasValue ? Math.Round(left, precision.Value, MidpointRounding.AwayFromZero)
                                                   : Math.Round(left, MidpointRounding.AwayFromZero),
                "floor"      => Math.Floor(left),
                "ceil"       => Math.Ceiling(left),
                "min"        => Math.Min(left, right),
                "max"        => Math.Max(left, right),
                "clamp"      => Math.Clamp(left, clampMin ?? double.MinValue, clampMax ?? double.MaxValue),
                "percentage" => right != 0 ? (left / right) * 100.0
                                           : throw new DivideByZeroException("Percentage: denominator is zero."),
                _            => left + right // default add
            };

            // Apply rounding if precision set and operation not already a round variant
            if (precision.HasValue && operation is not ("round" or "floor" or "ceil"))
                result = Math.Round(result, precision.Value, MidpointRounding.AwayFromZero);

            // ── Build output ──────────────────────────────────────────────────
            object outPayload;
            if (passThrough)
            {
                outPayload = MergeWithResult(input, outputField, result);
            }
            else
            {
                outPayload = BuildResult(outputField, result);
            }

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, outPayload));
        }
        catch (Exception ex)
        {
            return Task.FromResult(FailUser(node, "Unable to evaluate the math expression. Check operands and operator.", ex));
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static double ExtractDouble(object? input, string fieldPath)
    {
    if (string.IsNullOrWhiteSpace(fieldPath))
    {
        // With no path, only numeric or numeric-string inputs are accepted; anything else throws.
        return input switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : throw new InvalidOperationException($"Cannot parse '{s}' as a number."),
            JsonElement je => je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var v) ? v : (je.ValueKind == JsonValueKind.String && double.TryParse(je.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s2) ? s2 : throw new InvalidOperationException($"JsonElement is not a number: {je}")),
            _ => throw new InvalidOperationException("No fieldPath and input is not a scalar number.")
        };
    }

    var jsonStr = input is string s1 ? s1 : JsonSerializer.Serialize(input);
    using var doc = JsonDocument.Parse(jsonStr);
    var el = doc.RootElement;

    foreach (var key in fieldPath.Split('.'))
    {
        // TryGetProperty throws on an element that is not an object, and this is also reported
        // through the catch.
        if (!el.TryGetProperty(key, out var prop))
            throw new InvalidOperationException($"Field '{fieldPath}' not found in input.");
        el = prop;
    }

    if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var result))
        return result;
    // Numeric strings such as "3.5" are accepted as operands.
    if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        return parsed;

    throw new InvalidOperationException($"Field '{fieldPath}' value '{el}' is not numeric.");
    }

    private object MergeWithResult(object? input, string outputField, double result)
    {
        // Serialise input so we have a mutable dictionary to add the result into
        var jsonStr = input is string s ? s : JsonSerializer.Serialize(input);
        try
        {
            using var doc = JsonDocument.Parse(jsonStr);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var dict = new Dictionary<string, object>();
                foreach (var prop in doc.RootElement.EnumerateObject())
                    dict[prop.Name] = prop.Value.Clone();
                // A field that already has the output name is overwritten by the result.
                dict[outputField] = result;
                return dict;
            }
        }
        catch (JsonException ex) { Logger?.LogDebug(ex, "[automation.math] Input merge JSON parse failed — returning result only."); }
        // An input that is not an object, or is not JSON, yields only the result field.
        return BuildResult(outputField, result);
    }

    private static object BuildResult(string outputField, double result) =>
        new Dictionary<string, object> { [outputField] = result };
}
