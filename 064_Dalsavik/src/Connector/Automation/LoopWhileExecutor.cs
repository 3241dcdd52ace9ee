using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// automation.loopWhile
///
/// Continues running the downstream branch as long as a condition is true.
/// Checks the condition at the START of each iteration — if false immediately,
/// the loop body never runs and execution moves to the done branch.
///
/// WIRE OUTPUTS:
///   (default)  → loop body — the nodes to run each iteration
///                Body should eventually loop back to the NEXT node in this slot,
///                re-checking the condition. The engine handles cycle detection
///                via maxIterations.
///
/// OUTPUT FIELDS:
///   iteration    int    — current iteration number (1-based)
///   done         bool   — true if loop exited, false if still iterating
///   reason       string — why the loop stopped (condition met/failed/input/max)
///
/// SETTINGS:
///   fieldPath      string — JSON field path to evaluate (optional, passes whole input if blank)
///   operator       string — ==  !=  >  >=  <  <=  contains  startsWith  endsWith  isTrue  isFalse
///   compareValue   string — value to compare against
///   maxIterations  int    — safety cap to prevent infinite loops (default: 100)
///
/// NOTE: The wire back to the NEXT node (for the next check) must be added in
/// the flow editor by connecting the loop body end back to this node's input.
/// </summary>
public sealed class LoopWhileExecutor : CapabilityExecutor
{
    // ── Writer identity ───────────────────────────────────────────────────────
    public override string ConnectorId  => "automation";
    /// <summary>
    /// The loop state lives in context variables keyed by node id, so this executor keeps no state
    /// of its own between runs.
    /// </summary>
    public override string CapabilityId => "loopWhile";

    // ── Execute ───────────────────────────────────────────────────────────────
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings     = node.Settings;
        var fieldPath    = settings.GetValueOrDefault("fieldPath")?.ToString() ?? "";
        var op           = settings.GetValueOrDefault("operator")?.ToString() ?? "==";
        // With no settings, the default condition is "== true", which compares the value with
        // "true" ignoring case.
        var compareValue = settings.GetValueOrDefault("compareValue")?.ToString() ?? "true";
        // A value that is not a number, or is zero or below, falls back to a cap of 100.
        var maxIters     = int.TryParse(settings.GetValueOrDefault("maxIterations")?.ToString(), out var mi) && mi > 0 ? mi : 100;
        var input        = ResolveInput(node, ctx);

        // A dry run returns before any counter is read or written, so it leaves the loop state
        // alone.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { done = true, reason = "Dry-run — loop skipped", iteration = 0, DryRun = true, input }));

        // Track iteration count in context variables so it persists across re-entries
        var iterKey = $"__loop_{node.NodeId}_iter";
        // The counter is keyed by node id, so two loop nodes in one execution never share a count.
        var iteration = 0;
        if (ctx.Variables.TryGetValue(iterKey, out var existing))
        {
            if (int.TryParse(existing?.ToString(), out var prev)) iteration = prev;
        }
        // The count is incremented and stored before the cap and condition checks, so each entry
        // counts as one attempt.
        iteration++;
        ctx.Variables[iterKey] = iteration; // store as int

        // ── Safety cap ───────────────────────────────────────────────────────
        if (iteration > maxIters)
        {
            // Hitting the cap still returns Ok with done set; it does not fail the step.
            Logger?.LogWarning("[LoopWhile] Node '{Label}' hit max iterations ({Max})", node.Label, maxIters);
            // The counter is cleared on every exit, so a later pass through this node starts again
            // at 1.
            ctx.Variables.Remove(iterKey);
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { done = true, reason = $"Max iterations reached ({maxIters})", iteration = iteration - 1, input }));
        }

        // ── Evaluate condition ────────────────────────────────────────────────
        var fieldValue = ExtractField(input, fieldPath);
        // A field that is missing or cannot be parsed gives null, and null never meets the
        // condition, so the loop ends.
        bool conditionMet = Evaluate(fieldValue, op, compareValue);

        if (!conditionMet)
        {
            ctx.Variables.Remove(iterKey);
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { done = true, reason = "Condition no longer met", iteration = iteration - 1, input }));
        }

        // ── Continue looping ──────────────────────────────────────────────────
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { done = false, iteration, maxIterations = maxIters, Continue = true, input }));
    }

    private string? ExtractField(object? input, string fieldPath)
    {
        if (string.IsNullOrEmpty(fieldPath))
        {
            if (input == null) return null;
            // With no field path the input's ToString() is used, which for complex objects may not
            // be their JSON.
            return input.ToString();
        }
        if (input == null) return null;
        try
        {
            var jsonStr = input is string s ? s : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(jsonStr);
            var el = doc.RootElement;
            foreach (var key in fieldPath.Split('.'))
            {
                if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out var prop))
                    return null;
                el = prop;
            }
            return el.ToString();
        }
        catch (JsonException ex) { Logger?.LogDebug(ex, "[automation.loopWhile] Field extraction JSON parse failed."); return null; }
    }

    private static bool Evaluate(string? fieldValue, string op, string compareValue)
    {
        // A null value fails every operator, including "!=".
        if (fieldValue == null) return false;

        // When both sides parse as numbers, numeric rules take over. Text operators such as
        // contains then always return false.
        if (double.TryParse(fieldValue, System.Globalization.CultureInfo.InvariantCulture, out var numField)
            && double.TryParse(compareValue, System.Globalization.CultureInfo.InvariantCulture, out var numCmp))
            return op switch
            {
                ">"  => numField > numCmp,
                ">=" => numField >= numCmp,
                "<"  => numField < numCmp,
                "<=" => numField <= numCmp,
                "==" => Math.Abs(numField - numCmp) < 0.0001,
                "!=" => Math.Abs(numField - numCmp) >= 0.0001,
                _    => false
            };

        return op switch
        {
            "==" => string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            "!=" => !string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            "contains"   => fieldValue.Contains(compareValue, StringComparison.OrdinalIgnoreCase),
            "startsWith" => fieldValue.StartsWith(compareValue, StringComparison.OrdinalIgnoreCase),
            "endsWith"   => fieldValue.EndsWith(compareValue, StringComparison.OrdinalIgnoreCase),
            "isTrue"     => fieldValue.Equals("true", StringComparison.OrdinalIgnoreCase) || fieldValue == "1",
            "isFalse"    => fieldValue.Equals("false", StringComparison.OrdinalIgnoreCase) || fieldValue == "0",
            _            => false
        };
    }
}
