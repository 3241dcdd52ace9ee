using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Catches errors from named source nodes and provides a fallback value.
/// Reads the audit log for any error entries from the specified source nodes.
///
/// Settings:
/// - sourceNodeIds: comma-separated node IDs to watch for errors (default: all input connections)
/// - onSuccess: what to do when no error is found — passthrough (default) | skip
/// - fallbackValue: JSON value to include when an error is caught (omitted when empty)
/// - includeErrorInfo: include detailed error message in error branch output (default: true)
///
/// Two output paths:
///   output              → normal data (error not in any watched node)
///   error               → error branch (one or more watched nodes produced errors)
///
/// Error branch output:
/// {
///   __error: true,
///   errorCount: 2,
///   errors: [{ nodeId: "http-1", message: "ConnectTimeout" }],
///   errorSource: "http-1",
///   errorMessage: "ConnectTimeout",
///   originalInput: { ... },
///   fallbackValue: { ... }
/// }
/// </summary>
public sealed class ErrorHandlerExecutor : CapabilityExecutor
{
    public override string ConnectorId    => "automation";
    public override string CapabilityId   => "errorHandler";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s              = node.Settings;
        var sourceNodeIds  = s.GetValueOrDefault("sourceNodeIds")?.ToString() ?? "";
        var onSuccessAct   = s.GetValueOrDefault("onSuccess")?.ToString() ?? "passthrough";
        var fallbackRaw    = s.GetValueOrDefault("fallbackValue")?.ToString() ?? "";
        // Only the exact text "false" turns this off; any other value, or none, keeps error
        // details.
        var includeErrInfo = s.GetValueOrDefault("includeErrorInfo")?.ToString() != "false";

        var input = ResolveInput(node, ctx);

        // Determine which source node IDs to watch
        HashSet<string> watchIds;
        // Only an empty or whitespace setting falls back to the input connections; IDs compare
        // without regard to case.
        if (!string.IsNullOrWhiteSpace(sourceNodeIds))
        {
            watchIds = sourceNodeIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            // Default: watch all input connections
            watchIds = node.Inputs
                .Select(c => c.SourceNodeId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // Check audit log for errors from watched nodes
        var caughtErrors = new List<(string nodeId, string message)>();
        foreach (var watchId in watchIds)
        {
            // A blocked node counts as an error even when the audit log has no error entry for it.
            // The latest error detail is used if there is one, otherwise a fixed message.
            if (ctx.BlockedNodeIds.Contains(watchId))
            {
                // The node was blocked — try to find its error message in audit log
                var blockEntry = ctx.AuditLog
                    .Where(e => e.NodeId == watchId && e.IsError)
                    .LastOrDefault()?.Detail ?? "Node was blocked";
                caughtErrors.Add((watchId, blockEntry));
                continue;
            }

            // Look for explicit IsError audit entries
            var errorEntry = ctx.AuditLog
                .Where(e => e.NodeId == watchId && e.IsError)
                .LastOrDefault();

            if (errorEntry is not null)
                caughtErrors.Add((watchId, errorEntry.Detail));
        }

        // With no errors, "skip" blocks this node; any other value, including unknown ones, passes
        // the input through unchanged.
        if (caughtErrors.Count == 0)
        {
            // No error — pass through
            if (onSuccessAct == "skip")
                return Task.FromResult(StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label,
                    "ErrorHandler: No errors detected — skipping catch branch."));

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, input));
        }

        // Error caught — build output
        object? fallback = null;
        if (!string.IsNullOrWhiteSpace(fallbackRaw))
        {
            // Valid JSON becomes a structured value; anything else, such as plain text, is kept as
            // the raw string.
            try { fallback = System.Text.Json.JsonSerializer.Deserialize<object>(fallbackRaw); }
            catch (System.Text.Json.JsonException ex)
            {
                Logger.LogDebug(ex, "[automation.errorHandler] Fallback value JSON parse failed — using raw string.");
                fallback = fallbackRaw;
            }
        }

        var errorOutput = new Dictionary<string, object?>
        {
            ["__error"]      = true,
            ["errorCount"]   = caughtErrors.Count,
            ["caughtAt"]     = DateTime.UtcNow.ToString("O")
        };

        if (includeErrInfo)
        {
            errorOutput["errors"] = caughtErrors.Select(e => new { nodeId = e.nodeId, message = e.message }).ToArray();
            // The HashSet gives no defined order, so which node appears first here is not fixed by
            // the settings.
            errorOutput["errorSource"]  = caughtErrors[0].nodeId;
            errorOutput["errorMessage"] = caughtErrors[0].message;
        }

        errorOutput["originalInput"] = input;
        if (fallback is not null) errorOutput["fallbackValue"] = fallback;

        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, errorOutput));
    }
}
