/*
 * Lets a step pass only when one field of its input meets a single configured condition, and
 * otherwise blocks it with a message. ExecuteAsync reads the settings, pulls the field text with
 * ExtractField, judges it with Evaluate and can invert the verdict. On success the original input
 * flows on unchanged. The same path runs in simulate and real modes.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

public sealed class ConditionExecutor : CapabilityExecutor {
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "condition";

    /// <summary>
    /// CamelCase naming makes serialized objects expose paths like "status.code" rather than their
    /// C# property names.
    /// </summary>
    private static readonly JsonSerializerOptions FieldJsonOpts =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct) {

        var s            = node.Settings;
        var fieldPath    = s.GetValueOrDefault("fieldPath")?.ToString()    ?? string.Empty;
        var operatorVal  = s.GetValueOrDefault("operator")?.ToString()     ?? "==";
        var compareValue = s.GetValueOrDefault("compareValue")?.ToString() ?? string.Empty;
        var failMessage  = s.GetValueOrDefault("failMessage")?.ToString()  ?? "Condition not met";
        // Only the exact text "true" inverts, so "True" leaves the verdict as is.
        var invert       = s.GetValueOrDefault("invert")?.ToString() == "true";
        var input        = ResolveInput(node, ctx);

        // Extract the value to compare
        var fieldValue = ExtractField(input, fieldPath);
        var passed     = Evaluate(fieldValue, operatorVal, compareValue);
        // Inversion also covers missing fields: a path that resolves to null evaluates false under
        // "==" and so passes when inverted.
        if (invert) passed = !passed;

        // A failed condition always blocks; unlike the preconditions executor, there is no setting
        // to fail the step instead.
        return Task.FromResult(passed
            ? StepOutcome.Ok     (node.NodeId, node.NodeType, node.Label, input)
            : StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, failMessage));
    }

    /// <summary>
    /// Drill into a dot-separated field path inside a JSON-serializable object.
    /// Handles both camelCase and PascalCase — tries exact path first, then
    /// a simple PascalCase conversion on each segment.
    /// </summary>
    private string? ExtractField(object? input, string fieldPath) {
        if (input == null) return null;
        try {
            var json = input is string s ? s : JsonSerializer.Serialize(input, FieldJsonOpts);
            var root = JsonDocument.Parse(json).RootElement;

            // With an empty path the whole serialized input is compared. A non-JSON string lands
            // in the catch and is compared as is.
            if (string.IsNullOrWhiteSpace(fieldPath)) return json;

            var element = root;
            foreach (var key in fieldPath.Split('.')) {
                // Try exact key first, then upper-case the first char as fallback
                if (element.TryGetProperty(key, out var child)) {
                    element = child;
                } else {
                    // The fallback helps with inputs whose keys stay PascalCase, such as a JSON
                    // string: "status" retries as "Status". A lowercase-first key like "sTATUS" is
                    // not lowered.
                    var alt = char.ToUpperInvariant(key[0]) + key[1..];
                    if (!element.TryGetProperty(alt, out child)) return null;
                    element = child;
                }
            }
            // Strings come back without quotes and booleans as "True" or "False", which IsTruthy
            // and the case-insensitive comparisons accept.
            return element.ToString();
        } catch (Exception ex) {
            Logger.LogDebug(ex, "[automation.condition] Value coercion failed — returning input string.");
            // When parsing or lookup throws, the input's own string form is compared instead of a
            // field.
            return input?.ToString();
        }
    }

    private static bool Evaluate(string? fieldValue, string op, string compareValue) {
        // Unary operators don't need a compareValue
        if (op == "isTrue")  return IsTruthy(fieldValue);
        if (op == "isFalse") return !IsTruthy(fieldValue);

        // A missing field fails every binary operator, while isFalse above already treats it as a
        // pass.
        if (fieldValue == null) return false;

        // Attempt numeric comparison if both sides are numbers
        if (double.TryParse(fieldValue,   NumberStyles.Any, CultureInfo.InvariantCulture, out var fn) &&
            double.TryParse(compareValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var cn)) {
            // Numeric mode takes over whenever both sides parse, so "10" > "9" holds. Any other
            // operator, such as contains, yields false here.
            return op switch {
                "==" => fn == cn,
                "!=" => fn != cn,
                ">"  => fn >  cn,
                ">=" => fn >= cn,
                "<"  => fn <  cn,
                "<=" => fn <= cn,
                _    => false
            };
        }

        // String comparison
        return op switch {
            "==" => string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            "!=" => !string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            "contains"   => fieldValue.Contains  (compareValue, StringComparison.OrdinalIgnoreCase),
            "startsWith" => fieldValue.StartsWith(compareValue, StringComparison.OrdinalIgnoreCase),
            "endsWith"   => fieldValue.EndsWith  (compareValue, StringComparison.OrdinalIgnoreCase),
            _            => false
        };
    }

    /// <summary>
    /// Empty, "false" in any letter case, "0" and "null" are falsy; anything else is truthy.
    /// </summary>
    private static bool IsTruthy(string? v) =>
        !string.IsNullOrEmpty(v) && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) && v != "0" && v != "null";
}
