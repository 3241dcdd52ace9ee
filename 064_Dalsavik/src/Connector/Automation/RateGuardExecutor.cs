/*
 * Enforces a per-node cooldown window: the first run in a window passes and starts a new expiry,
 * and later runs before that expiry are counted and reported as blocked or failed. State lives in
 * the variable store under keys built from the workflow id, the node id and an optional key read
 * from the input, so separate keys keep separate windows. Dry runs always report allowed and never
 * read or write the store.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.Automation
{
    public sealed class RateGuardExecutor : CapabilityExecutor
    {
        private readonly IVariableStore _store;
        public RateGuardExecutor(IVariableStore store) => _store = store;
        public override string ConnectorId => "automation";
        public override string CapabilityId => "rateGuard";
        public override async System.Threading.Tasks.Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance? device,
            Core.Engine.ExecutionContext ctx, System.Threading.CancellationToken ct)
        {
            var s = node.Settings;
            // A missing, non-numeric, zero or negative windowSeconds falls back to 60.
            var windowSeconds  = int.TryParse(s.GetValueOrDefault("windowSeconds")?.ToString(), out var ws) && ws > 0 ? ws : 60;
            var keyExpr        = s.GetValueOrDefault("key")?.ToString() ?? string.Empty;
            var blockBehavior  = s.GetValueOrDefault("blockBehavior")?.ToString() ?? "skip";
            var input          = ResolveInput(node, ctx);

            // The key is looked up as a dotted path into the input. A missing field or an empty
            // result becomes null, so all such runs share one guard.
            string? activeKey = !string.IsNullOrWhiteSpace(keyExpr)
                ? ExtractField(input, keyExpr) ?? string.Empty
                : string.Empty;
            if (activeKey == string.Empty) activeKey = null;

            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { allowed = true, blockedCount = 0, expiresAt = (string?)null, key = activeKey, dryRun = true });

            // For node "n1" and key "A" this gives "__rateGuard_n1_A_expiresAt". With a null key
            // the prefix ends in "n1_".
            var storagePrefix   = "__rateGuard_" + node.NodeId + "_" + activeKey;
            var expiresAtKey    = storagePrefix + "_expiresAt";
            var blockedCountKey = storagePrefix + "_blockedCount";
            var now             = DateTime.UtcNow;
            DateTime? expiresAt = null;

            var expiresAtStr = await _store.GetAsync(ctx.WorkflowId, expiresAtKey, ct);
            // RoundtripKind keeps the UTC kind written by the "O" format, so the comparison with
            // UtcNow holds. An unparsable value counts as no expiry and opens a new window.
            if (expiresAtStr is not null && DateTime.TryParse(expiresAtStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var ea))
                expiresAt = ea;

            // At or after expiry a fresh window starts, and the blocked count resets to "0".
            if (expiresAt is null || now >= expiresAt.Value)
            {
                var newExpiry = now.AddSeconds(windowSeconds);
                await _store.SetAsync(ctx.WorkflowId, expiresAtKey,    newExpiry.ToString("O"), ct);
                await _store.SetAsync(ctx.WorkflowId, blockedCountKey, "0",                    ct);
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { allowed = true, blockedCount = 0, expiresAt = newExpiry.ToString("O"), key = activeKey });
            }

            var blockedCountStr = await _store.GetAsync(ctx.WorkflowId, blockedCountKey, ct);
            // A missing or unparsable count starts at 1. A stored "2" becomes 3.
            int blockedCount    = blockedCountStr is not null && int.TryParse(blockedCountStr, out var bc) ? bc + 1 : 1;
            await _store.SetAsync(ctx.WorkflowId, blockedCountKey, blockedCount.ToString(), ct);
            var expiresText     = expiresAt.Value.ToString("O");
            var keyText         = activeKey ?? "(global)";
            var errorMsg        = $"Rate guard: cooldown active until {expiresText}. Key: {keyText}.";
            // Only the exact value "fail" produces a failure. Any other blockBehavior produces a
            // blocked outcome.
            return blockBehavior == "fail"
                ? StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, errorMsg)
                : StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, errorMsg);
        }
        /// <summary>
        /// Serializes non-string input to JSON and walks the path one property per dot. For
        /// {"a":{"b":5}} and path "a.b" it returns "5". A missing segment returns null. A parse
        /// error, or stepping into a non-object, falls back to the input's own ToString.
        /// </summary>
        private string? ExtractField(object? input, string fieldPath)
        {
            if (input is null) return null;
            try
            {
                var rawStr = input is string s ? s : JsonSerializer.Serialize(input);
                var root   = JsonDocument.Parse(rawStr).RootElement;
                if (string.IsNullOrWhiteSpace(fieldPath)) return rawStr;
                var current = root;
                foreach (var part in fieldPath.Split('.'))
                    if (!current.TryGetProperty(part, out current)) return null;
                return current.ToString();
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Value coercion failed — returning input string.", ConnectorId, CapabilityId);
                return input?.ToString();
            }
        }
    }
}
