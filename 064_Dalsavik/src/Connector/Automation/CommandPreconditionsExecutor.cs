/*
 * Checks a list of field conditions, given as JSON in the node settings, against the step input
 * and lets the step pass, block or fail. ExecuteAsync parses the list, then runs each entry
 * through ExtractField and Evaluate. It tallies passed and failed labels and applies the
 * requireAll rule to the tally. Simulation and an empty list both pass without evaluating
 * anything.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Evaluates one or more field conditions against the incoming step input.
///
/// Settings (DynamicForm key → NodeInstance.Settings key):
///   conditions    → "conditions"    JSON array: [{label, fieldPath, operator, compareValue}] — set by the DynamicForm repeater widget
///   requireAll    → "requireAll"    "true"/"false" (default: "true")
///   failMessage   → "failMessage"   string
///   blockBehavior → "blockBehavior"     "block" | "fail" (default: "block")
///
/// Condition operators: ==  !=  &gt;  &gt;=  &lt;  &lt;=  contains  startsWith  endsWith  isTrue  isFalse
/// </summary>
public sealed class CommandPreconditionsExecutor : CapabilityExecutor {
    /// <summary>A single evaluated condition parsed from the conditions JSON array.</summary>
    private sealed class ConditionEntry {
        public string? Label        { get; set; }
        public string? FieldPath    { get; set; }
        public string? Operator     { get; set; }
        public string? CompareValue { get; set; }
    }

    public override string ConnectorId  => "automation";
    public override string CapabilityId => "commandPreconditions";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct) {

        var s            = node.Settings;
        var conditions   = s.GetValueOrDefault("conditions")?.ToString() ?? "[]";
        // Only the exact text "false" switches to any-pass mode, so "False" still requires all
        // conditions.
        var requireAll   = s.GetValueOrDefault("requireAll")?.ToString() != "false";
        var failMessage  = s.GetValueOrDefault("failMessage")?.ToString()    ?? "Preconditions not met";
        var blockBehavior= s.GetValueOrDefault("blockBehavior")?.ToString() ?? "block";
        var input        = ResolveInput(node, ctx);

        // Simulation returns a pass before the conditions JSON is even parsed, so a malformed list
        // only shows up in a real run.
        if (ctx.ExecutionMode == ExecutionMode.Simulate)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { passed = true, conditionCount = 0, simulated = true }));

        List<ConditionEntry>? entries;
        try {
            // Matching ignores case, so "fieldPath" fills FieldPath. Every property is a string,
            // so a bare JSON number such as "compareValue": 5 cannot bind and ends in the
            // JsonException branch.
            entries = JsonSerializer.Deserialize<List<ConditionEntry>>(conditions,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        } catch (JsonException ex) {
            Logger.LogWarning(ex, "[{ConnectorId}.{CapabilityId}] 'conditions' setting is not valid JSON.", ConnectorId, CapabilityId);
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "CommandPreconditions: 'conditions' setting is not valid JSON."));
        }
        // The JSON literal null deserializes to a null list, which is then treated like an empty
        // one.
        entries ??= [];

        if (entries.Count == 0)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { passed = true, conditionCount = 0, result = "No conditions configured" }));

        var failed = new List<string>();
        var passed = new List<string>();

        foreach (var entry in entries) {
            var fieldValue = ExtractField(input, entry.FieldPath ?? string.Empty);
            var result     = Evaluate(fieldValue, entry.Operator ?? "==", entry.CompareValue ?? string.Empty);
            // A blank label falls back to the field path, and a missing path falls back to
            // "unnamed".
            var label      = !string.IsNullOrWhiteSpace(entry.Label) ? entry.Label : entry.FieldPath ?? "unnamed";
            if (result) passed.Add(label);
            else         failed.Add(label);
        }

        // In any-pass mode, three conditions with one passing give a pass; in all-pass mode, a
        // single failure blocks.
        var allPassed = requireAll ? failed.Count == 0 : passed.Count > 0;

        if (allPassed)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { passed = true, conditionCount = entries.Count, details = passed.ToArray() }));

        // For example, failMessage "Door open" with two failed labels gives "Door open: failed →
        // door, lock".
        var message = $"{failMessage}: failed → {string.Join(", ", failed)}";
        // Any blockBehavior other than exactly "fail" produces Blocked.
        return Task.FromResult(blockBehavior == "fail"
            ? StepOutcome.Fail   (node.NodeId, node.NodeType, node.Label, message)
            : StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, message));
    }

    /// <summary>
    /// Returns the value at a dot-separated path as text, or null when input is null or a key is
    /// missing. Objects are serialized with default options, so property names keep their C#
    /// casing, and keys match case-sensitively.
    /// </summary>
    private string? ExtractField(object? input, string fieldPath) {
        if (input == null) return null;
        try {
            var json = input is string s ? s : JsonSerializer.Serialize(input);
            var root = JsonDocument.Parse(json).RootElement;
            // An empty path returns the whole JSON text, but only after it parsed. A string input
            // that is not JSON goes to the catch and comes back unchanged.
            if (string.IsNullOrWhiteSpace(fieldPath)) return json;

            var element = root;
            foreach (var key in fieldPath.Split('.')) {
                if (!element.TryGetProperty(key, out element)) return null;
            }
            // JsonElement.ToString gives a string's content without quotes, raw text for numbers,
            // "True" or "False" for booleans and an empty string for null. Evaluate works with
            // exactly those forms.
            return element.ToString();
        } catch (Exception ex) {
            Logger.LogDebug(ex, "[automation.commandPreconditions] Value coercion failed — returning input string.");
            // When parsing fails, conditions run against the input's whole string form instead of
            // a field.
            return input?.ToString();
        }
    }

    private static bool Evaluate(string? fieldValue, string op, string compareValue) {
        if (op == "isTrue")  return IsTruthy(fieldValue);
        if (op == "isFalse") return !IsTruthy(fieldValue);
        // A missing field fails every operator except isFalse, which passes because null is falsy.
        if (fieldValue == null) return false;

        // When both sides parse as invariant-culture numbers, "10" > "9" is true and "1,000"
        // equals "1000". Only the six comparison operators apply on this path, so contains between
        // two numbers yields false.
        if (double.TryParse(fieldValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var fn) &&
            double.TryParse(compareValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var cn)) {
            return op switch {
                "=="  => fn == cn, "!=" => fn != cn,
                ">"   => fn >  cn, ">=" => fn >= cn,
                "<"   => fn <  cn, "<=" => fn <= cn,
                _     => false
            };
        }

        // Text comparisons ignore case, and an unknown operator yields false.
        return op switch {
            "==" => string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            "!=" => !string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            "contains"   => fieldValue.Contains   (compareValue, StringComparison.OrdinalIgnoreCase),
            "startsWith" => fieldValue.StartsWith (compareValue, StringComparison.OrdinalIgnoreCase),
            "endsWith"   => fieldValue.EndsWith   (compareValue, StringComparison.OrdinalIgnoreCase),
            _            => false
        };
    }

    /// <summary>
    /// Empty, "false" (any casing, such as "False"), "0" and "null" are falsy; anything else is truthy.
    /// </summary>
    private static bool IsTruthy(string? v) =>
        !string.IsNullOrEmpty(v) && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) && v != "0" && v != "null";
}
