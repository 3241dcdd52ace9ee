/*
 * Runs the fetchMessages capability. It reads and validates settings, returns a fixed empty result
 * in dry-run mode, and otherwise connects and sends the optional subscribe payload. It then
 * receives messages until maxMessages filtered messages are kept, the server closes, or the
 * timeout fires. Connect and send failures fail the step. A connection that drops during
 * collection still returns Ok with the messages gathered so far and a warning.
 */
using System.Diagnostics;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.WebSocket;

/// <summary>
/// Connects to a WebSocket server, optionally sends a subscribe payload,
/// then collects up to <c>maxMessages</c> messages or until <c>timeoutMs</c> elapses.
/// Optionally filters messages by regex before returning.
/// </summary>
public sealed class WebSocketFetchMessagesExecutor : CapabilityExecutor
{
    public override string ConnectorId => "wsClient";
    public override string CapabilityId => "fetchMessages";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var url            = S(node, "url");
        var headersJson    = S(node, "headersJson");
        var subscribePayload = S(node, "subscribePayload");
        // A missing or non-numeric value falls back to 10. Values below 1 are rejected just below.
        var maxMessages    = I(node, "maxMessages", 10);
        var timeoutMs      = I(node, "timeoutMs", 5000);
        var messageFilter  = S(node, "messageFilter");

        if (string.IsNullOrWhiteSpace(url))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "WebSocket URL is required.");
        if (maxMessages < 1)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Max Messages must be ≥ 1.");

        var (headers, headerError) = WebSocketConnection.ParseHeaders(headersJson);
        if (headerError is not null)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, headerError);

        // The dry run comes after validation, so bad settings still fail, but no network call is
        // made.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, messages = Array.Empty<string>(), count = 0, durationMs = 0, dryRun = true });

        var sw = Stopwatch.StartNew();
        var collected = new List<string>(maxMessages);

        await using var ws = new WebSocketConnection();
        // Here headers is never null, because ParseHeaders returns null headers only together with
        // an error, and that case has already returned.
        try { await ws.ConnectAsync(url, headers!, ct); }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to connect to the WebSocket server. Check URL and headers.", ex);
        }

        if (!string.IsNullOrWhiteSpace(subscribePayload))
        {
            try { await ws.SendTextAsync(subscribePayload, ct); }
            catch (Exception ex)
            {
                return FailUser(node, "Unable to send the WebSocket subscribe message. Check connection and payload.", ex);
            }
        }

        // The timeout starts only after connecting and subscribing, so those steps do not count
        // toward timeoutMs. For example, timeoutMs 0 cancels at once, the loop never runs, and the
        // step returns Ok with count 0.
        using var timeout = new CancellationTokenSource(timeoutMs);
        using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            // Only messages that pass the filter count toward maxMessages. With maxMessages 3, ten
            // non-matching trades followed by three matching ones give count 3.
            while (collected.Count < maxMessages && !linked.Token.IsCancellationRequested)
            {
                var msg = await ws.ReceiveTextAsync(linked.Token);
                // A server close ends collection normally and falls through to the Ok result
                // below.
                if (msg is null) break; // server closed the connection
                if (WebSocketConnection.PassesFilter(msg, messageFilter))
                    collected.Add(msg);
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // normal — timeout reached
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter on this catch lets cancellation through the caller's ct propagate out of
            // the method. Any other receive failure returns partial results, with ok true only
            // when at least one message was collected.
            Logger.LogWarning(ex, "[websocket.fetchMessages] Connection dropped for node '{NodeId}'.", node.NodeId);
            await ws.CloseAsync();
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = collected.Count > 0, messages = collected.ToArray(),
                      count = collected.Count, durationMs = (int)sw.ElapsedMilliseconds,
                      warning = $"Connection dropped after {collected.Count} messages." });
        }

        // The stopwatch stops after the close, so durationMs covers connect, subscribe, collection
        // and close.
        await ws.CloseAsync();
        sw.Stop();
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { ok = true, messages = collected.ToArray(), count = collected.Count,
                  durationMs = (int)sw.ElapsedMilliseconds });
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static string S(NodeInstance n, string k, string fb = "") =>
        n.Settings.GetValueOrDefault(k)?.ToString()?.Trim() ?? fb;

    private static int I(NodeInstance n, string k, int fb) =>
        int.TryParse(n.Settings.GetValueOrDefault(k)?.ToString(), out var v) ? v : fb;
}
