/*
 * Decides whether to halt a run: unconditionally by default, or only when a field of the input
 * meets a comparison. In real runs a triggered stop logs a warning and returns a failure outcome
 * carrying the reason. In simulation it returns a success record marked stopped instead. The
 * condition is checked before the simulation check, so simulated runs also pass through when the
 * condition is not met. ExtractField supplies the text value and Evaluate compares it with the
 * threshold.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Immediately halts workflow execution with a warning log event.
/// Can be configured to stop unconditionally or conditionally based on payload values.
/// This node always signals a hard stop regardless of downstream nodes.
/// </summary>
public sealed class EmergencyStopExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "emergencyStop";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s         = node.Settings;
        var reason    = s.GetValueOrDefault("reason")?.ToString() ?? "Emergency stop activated";
        // The stop is unconditional unless the setting is exactly "false".
        var alwaysStop = s.GetValueOrDefault("alwaysStop")?.ToString() != "false";
        var fieldPath  = s.GetValueOrDefault("fieldPath")?.ToString() ?? "";
        var condOp     = s.GetValueOrDefault("operator")?.ToString() ?? ">";
        var condThresh = s.GetValueOrDefault("threshold")?.ToString() ?? "";
        // The soundAlert flag only appears in the simulated result.
        var soundAlert = s.GetValueOrDefault("soundAlert")?.ToString() == "true";

        var input = ResolveInput(node, ctx);

        // If conditional mode and condition not met — pass through
        if (!alwaysStop)
        {
            // An empty field path compares the whole input text, which parses as a number only
            // when the input is a bare number.
            var fieldVal = ExtractField(input, fieldPath);
            // A missing field or an unmet comparison lets the flow continue with its input
            // unchanged.
            if (!Evaluate(fieldVal, condOp, condThresh))
            {
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { stopped = false, reason = "Condition not met — flow continues", input }));
            }
        }

        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    stopped    = true,
                    reason,
                    soundAlert,
                    stoppedAt  = DateTime.UtcNow,
                    simulated  = true
                }));
        }

        // Fire a structured warning log — engine telemetry will capture it
        Logger.LogWarning(
            "[EmergencyStop] Workflow {WorkflowId} HALTED by node '{Label}'. Reason: {Reason}",
            ctx.WorkflowId, node.Label, reason);

        // Return Fail to signal the orchestrator to abort the run loop
        return Task.FromResult(StepOutcome.Fail(
            node.NodeId, node.NodeType, node.Label,
            $"🛑 EMERGENCY STOP: {reason}"));
    }

    private string? ExtractField(object? input, string fieldPath)
    {
        if (input == null) return null;
        try
        {
            var json = input is string str ? str : System.Text.Json.JsonSerializer.Serialize(input);
            var doc  = System.Text.Json.JsonDocument.Parse(json);
            // With no path, the serialized JSON text itself is the value.
            if (string.IsNullOrWhiteSpace(fieldPath)) return json;

            var element = doc.RootElement;
            var parts   = fieldPath.Split('.');
            foreach (var part in parts)
            {
                // Stepping into a value that is not an object throws, and the catch below then
                // returns the input's own ToString text instead of null.
                if (!element.TryGetProperty(part, out element)) return null;
            }
            return element.ToString();
        }
        catch (Exception ex)
        {
            // Any exception, including malformed JSON, ends here.
            Logger.LogDebug(ex, "[automation.emergencyStop] Value coercion failed — returning input string.");
            return input?.ToString();
        }
    }

    private static bool Evaluate(string? fieldValue, string op, string compareValue)
    {
        // A missing value never triggers a conditional stop.
        if (fieldValue == null) return false;

        // Both sides must parse as invariant-culture numbers for a numeric comparison. Example:
        // value "42.5", threshold "40" and operator ">" give true.
        if (double.TryParse(fieldValue, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var a) &&
            double.TryParse(compareValue, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var b))
        {
            return op switch
            {
                ">"  => a > b,
                ">=" => a >= b,
                "<"  => a < b,
                "<=" => a <= b,
                "==" => a == b,
                "!=" => a != b,
                _    => false
            };
        }

        // Otherwise only equality tests apply, ignoring case, so "ON" == "on" is true. Ordering
        // operators on text, such as ">" with an empty threshold, give false.
        return op switch
        {
            "==" => string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            "!=" => !string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase),
            _    => false
        };
    }
}
