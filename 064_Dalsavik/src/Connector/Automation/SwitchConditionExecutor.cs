using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Evaluates a list of expression cases against the resolved input and signals
/// which branch to follow. Every known handle that was not selected is passed
/// to the engine as blocked, so only one downstream path stays active.
///
/// Configuration:
///   fieldPath  = JSON path into the input object (e.g. "reading.tempF")
///   cases      = JSON array of { "id":"gt32","label":">32°F","operator":">","caseValue":"32" }
///   defaultId  = handle id to route to when no case matches
///
/// Operators supported:
///   ==  !=  GreaterThan  LessThan  GreaterOrEq  LessOrEq
///   Contains  StartsWith  EndsWith  isTrue  isFalse
///
/// Outcome: StepOutcome.Switch with the selected handle (matched case id or defaultId)
/// and the list of blocked handles. The input is passed through as the node's result.
/// </summary>
public sealed class SwitchConditionExecutor : CapabilityExecutor
{
    public override string ConnectorId    => "automation";
    public override string CapabilityId   => "switchCondition";

    // camelCase naming so lower-case field paths match serialized object properties
    private static readonly System.Text.Json.JsonSerializerOptions FieldJsonOpts =
        new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings  = node.Settings;
        var fieldPath = settings.GetValueOrDefault("fieldPath")?.ToString() ?? string.Empty;
        var casesJson = settings.GetValueOrDefault("cases")?.ToString() ?? "[]";
        var defaultId = settings.GetValueOrDefault("defaultId")?.ToString() ?? string.Empty;

        var input = ResolveInput(node, ctx);

        // Extract the field value to test
        var fieldValue = ExtractField(input, fieldPath);

        // Parse cases — catch only JSON errors, not engine exceptions
        List<SwitchCase> cases;
        try
        {
            cases = ParseCases(casesJson);
        }
        catch (System.Text.Json.JsonException ex)
        {
            Logger.LogDebug(ex, "[automation.switchCondition] Cases JSON parse failed — using empty list.");
            cases = new List<SwitchCase>();
        }

        // Populate Handles with every known output: explicit cases + default.
        var allHandles = cases.Select(c => c.Id).ToList();
        // The default joins the handle list so it is blocked whenever a case matches; with no
        // default and no match every case handle is blocked and the selected handle stays null.
        if (!string.IsNullOrWhiteSpace(defaultId)) allHandles.Add(defaultId);

        // Evaluate cases in order — first match wins
        string? selectedHandle = null;
        foreach (var c in cases)
        {
            // Cases are tested in list order, so when two cases both match, the earlier one in the
            // cases array decides the branch.
            if (Evaluate(fieldValue, c.Operator, c.CaseValue))
            {
                selectedHandle = c.Id;
                break;
            }
        }

        // Fall back to default
        if (selectedHandle == null && !string.IsNullOrWhiteSpace(defaultId))
            selectedHandle = defaultId;

        // Every handle that was not selected is blocked
        var blocked = allHandles.Where(h => h != selectedHandle).ToList();

        // When the default was chosen this finds no case, so the description falls back to the
        // handle id as its label.
        var matchedCase = cases.FirstOrDefault(c => c.Id == selectedHandle);
        var desc = selectedHandle != null
            ? $"Matched branch '{selectedHandle}' (label: '{matchedCase?.Label ?? selectedHandle}') for value '{fieldValue ?? "null"}'."
            : $"No case matched for value '{fieldValue ?? "null"}' — all branches blocked.";

        ctx.Audit(node.NodeId, "SwitchEvaluated", desc);

        return Task.FromResult(StepOutcome.Switch(
            node.NodeId, node.NodeType, node.Label,
            input, blocked, selectedHandle, desc));
    }

    // ── Field extraction ──────────────────────────────────────────────────
    private string? ExtractField(object? input, string fieldPath)
    {
        if (input == null) return null;
        try
        {
            // A string input is parsed as JSON text rather than serialized again; a non-JSON
            // string throws here and lands in the catch, which returns the raw string.
            var json = input as string ?? System.Text.Json.JsonSerializer.Serialize(input, FieldJsonOpts);
            var root = System.Text.Json.JsonDocument.Parse(json).RootElement;

            // With no path the whole serialized input is compared, so string operators such as
            // Contains test against the full JSON text.
            if (string.IsNullOrWhiteSpace(fieldPath)) return json;

            var element = root;
            foreach (var part in fieldPath.Split('.'))
            {
                // Try exact, then with the first letter upper-cased
                if (!element.TryGetProperty(part, out var next))
                {
                    // An empty path segment, as from "a..b" or a trailing dot, makes part[0]
                    // throw; the catch then returns the whole input string instead of null.
                    var cc = char.ToUpperInvariant(part[0]) + part[1..];
                    if (!element.TryGetProperty(cc, out next)) return null;
                }
                element = next;
            }
            // ToString on a JSON string yields the value without quotes, while objects and arrays
            // yield their raw JSON text.
            return element.ToString();
        }
        catch (Exception ex)
        {
            // Any failure in parsing or walking the path yields the input's own ToString, not
            // null, so the cases still see a value.
            Logger.LogDebug(ex, "[automation.switchCondition] Value coercion failed — returning input string.");
            return input?.ToString();
        }
    }

    // ── Evaluator ─────────────────────────────────────────────────────────
    private static bool Evaluate(string? fieldValue, string op, string caseValue)
    {
        // isTrue and isFalse ignore caseValue and are checked before the null test, so a missing
        // field counts as false.
        if (op == "isTrue")  return IsTruthy(fieldValue);
        if (op == "isFalse") return !IsTruthy(fieldValue);
        if (fieldValue == null) return false;

        // Try numeric comparison first
        if (double.TryParse(fieldValue, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var fieldNum) &&
            double.TryParse(caseValue, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var caseNum))
        {
            // Numeric comparison applies only when both sides parse; "32.0" equals "32" here, and
            // Contains or StartsWith on two numbers returns false instead of falling through to
            // string matching.
            return op switch
            {
                "==" or "Equals"      => fieldNum == caseNum,
                "!=" or "NotEquals"   => fieldNum != caseNum,
                "GreaterThan" or ">"  => fieldNum >  caseNum,
                ">="        or "GreaterOrEq" => fieldNum >= caseNum,
                "LessThan"  or "<"    => fieldNum <  caseNum,
                "<="        or "LessOrEq"    => fieldNum <= caseNum,
                _                     => false
            };
        }

        // String comparison
        return op switch
        {
            "==" or "Equals"    => string.Equals(fieldValue, caseValue, StringComparison.OrdinalIgnoreCase),
            "!=" or "NotEquals" => !string.Equals(fieldValue, caseValue, StringComparison.OrdinalIgnoreCase),
            "Contains"    => fieldValue.Contains(caseValue, StringComparison.OrdinalIgnoreCase),
            "StartsWith"  => fieldValue.StartsWith(caseValue, StringComparison.OrdinalIgnoreCase),
            "EndsWith"    => fieldValue.EndsWith(caseValue, StringComparison.OrdinalIgnoreCase),
            _           => false
        };
    }

    /// <summary>
    /// Only "false" in any letter case, "0" and lower-case "null" count as false; "0.0" is truthy.
    /// </summary>
    private static bool IsTruthy(string? v)
        => !string.IsNullOrEmpty(v) && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) && v != "0" && v != "null";

    // ── Cases JSON parser ─────────────────────────────────────────────────
    private record SwitchCase(string Id, string Label, string Operator, string CaseValue);

    private static List<SwitchCase> ParseCases(string json)
    {
        // System.Text.Json.Nodes handles nested objects,
        // quoted strings with commas/brackets, and escaped characters correctly.
        var arr = JsonNode.Parse(json)?.AsArray() ?? new JsonArray();
        var results = new List<SwitchCase>();
        foreach (var node in arr)
        {
            if (node is null) continue;
            // A missing id gets a random six-character handle that changes on every run, so no
            // fixed downstream connection can refer to it. A non-string value such as a numeric
            // caseValue is taken as its JSON text.
            results.Add(new SwitchCase(
                Id:        node["id"]?.ToString()       ?? Guid.NewGuid().ToString("N")[..6],
                Label:     node["label"]?.ToString()    ?? string.Empty,
                Operator:  node["operator"]?.ToString() ?? "==",
                CaseValue: node["caseValue"]?.ToString() ?? string.Empty));
        }
        return results;
    }
}
