/*
 * Checks whether the upstream output reports an error and, if it does, waits with exponential
 * backoff before reporting a retry attempt. ExecuteAsync reads limits from node settings, asks
 * ShouldRetry about the resolved input, then returns early for no error or dry run. Otherwise it
 * keeps a per-node attempt counter in the shared context variables, fails once the counter exceeds
 * maxRetries, and delays for the computed backoff. ShouldRetry parses the input as JSON and
 * inspects a configured field or a fixed set of error markers.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

/// <summary>
/// Executes the retry capability — checks if upstream output indicates an error and, if so,
/// waits with exponential backoff and reports the retry attempt. Fails once the retry limit is exceeded.
/// </summary>
public sealed class RetryExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "retry";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = node.Settings;

        // Missing, unparseable or out-of-range settings fall back to defaults: maxRetries must be
        // positive (else 3), delayMs non-negative (else 1000), backoffFactor positive (else 2.0).
        var maxRetries = int.TryParse(settings.GetValueOrDefault("maxRetries")?.ToString(), out var mr) && mr > 0
            ? mr : 3;
        var delayMs = int.TryParse(settings.GetValueOrDefault("delayMs")?.ToString(), out var d) && d >= 0
            ? d : 1000;
        var backoffFactor = double.TryParse(settings.GetValueOrDefault("backoffFactor")?.ToString(), out var bf) && bf > 0
            ? bf : 2.0;
        var retryOnField = settings.GetValueOrDefault("retryOnField")?.ToString() ?? "";

        var input = ResolveInput(node, ctx);

        Logger.LogDebug(

            "[automation.retry] Entry — node='{NodeId}' maxRetries={Max} delayMs={Delay} backoff={Backoff}",
            node.NodeId, maxRetries, delayMs, backoffFactor);

        // Determine if retry should fire
        bool shouldRetry = ShouldRetry(input, retryOnField);

        // When no error is detected the counter is neither read nor changed.
        if (!shouldRetry)
        {
            // No error — pass through
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                retrying = false,
                reason = "No error detected — passing through",
                data = input
            });
        }

        // Dry-run mode: report the retry configuration without actual delay
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // Dry run returns before the counter is touched, so it neither consumes attempts nor
            // waits.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                retrying = true,
                maxRetries,
                delayMs,
                backoffFactor,
                isDryRun = true
            });
        }

        // Track attempt count via context variables
        var countKey = $"__retry_{node.NodeId}_attempt";
        // The counter lives in ctx.Variables keyed by node id, so it carries over between runs of
        // this node that share the same context.
        var attempt = 0;
        if (ctx.Variables.TryGetValue(countKey, out var cv) && int.TryParse(cv?.ToString(), out var existing))
        {
            attempt = existing;
        }

        attempt++;
        ctx.Variables[countKey] = attempt;

        // The counter is stored before this check, so with maxRetries 3 the fourth error arrival
        // fails.
        if (attempt > maxRetries)
        {
            Logger?.LogWarning( "[Retry] Node '{Label}' exhausted {Max} retries", node.Label, maxRetries);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Retry exhausted after {maxRetries} attempts");
        }

        // Calculate delay with backoff
        var currentDelay = (int)Math.Min(
            (long)(delayMs * Math.Pow(backoffFactor, attempt - 1)),
            60_000L); // Cap at 60 seconds

        if (currentDelay > 0)
        {
            // Cancelling the token ends the wait by throwing, so no Ok outcome is returned for
            // that attempt.
            await Task.Delay(currentDelay, ct);
        }

        Logger?.LogInformation( "[Retry] Node '{Label}' attempt {Attempt}/{Max}, delay={Delay}ms",
            node.Label, attempt, maxRetries, currentDelay);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            retrying = true,
            retryCount = attempt,
            maxRetries,
            delayApplied = currentDelay,
            data = input,
            retryRequested = true
        });
    }

    private bool ShouldRetry(object? input, string retryOnField)
    {
        if (input is null) return false;

        try
        {
            // A string input must itself be JSON text; a non-JSON string makes Parse throw, which
            // is caught below and treated as no error.
            var json = input is string str ? str : JsonSerializer.Serialize(input);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // If specific field configured (e.g., "isError"), check that
            if (!string.IsNullOrEmpty(retryOnField) &&
                root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty(retryOnField, out var fieldVal))
            {
                // Accepts a JSON true or any value whose text is "true" in any case, such as the
                // string "TRUE"; if the configured field is missing, the default markers below are
                // still checked.
                return fieldVal.ValueKind == JsonValueKind.True ||
                       fieldVal.ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            // Default: check for error indicators in JSON
            if (root.ValueKind == JsonValueKind.Object)
            {
                // The mere presence of __error counts as an error whatever its value, while
                // __failed must be true and success must be false.
                if (root.TryGetProperty("__error", out _)) return true;
                if (root.TryGetProperty("__failed", out var f) && f.ValueKind == JsonValueKind.True) return true;
                if (root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.False) return true;
            }
        }
        catch (JsonException ex)
        {
            Logger.LogDebug( ex, "[automation.retry] Error detection JSON parse failed."); }

        return false;
    }
}
