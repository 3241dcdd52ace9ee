/*
 * Runs the sendMessage capability. It validates url and message, returns a fixed result in dry-run
 * mode, and otherwise connects and sends the message once. If waitForReply is set, it takes the
 * first complete incoming message as the reply under its own timeout, then closes and returns Ok.
 * Unlike fetchMessages, a receive error other than the reply timeout fails the step.
 */
using System.Diagnostics;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.WebSocket;

/// <summary>
/// Connects to a WebSocket server, sends a text/JSON message,
/// optionally waits for a single response, then disconnects.
/// </summary>
public sealed class WebSocketSendMessageExecutor : CapabilityExecutor
{
    public override string ConnectorId => "wsClient";
    public override string CapabilityId => "sendMessage";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var url          = S(node, "url");
        var headersJson  = S(node, "headersJson");
        var message      = S(node, "message");
        // bool.TryParse accepts "true" or "false" in any case. Any other value, or a missing one,
        // means no wait.
        var waitForReply = B(node, "waitForReply");
        var replyTimeoutMs = I(node, "replyTimeoutMs", 5000);

        if (string.IsNullOrWhiteSpace(url))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "WebSocket URL is required.");
        if (string.IsNullOrWhiteSpace(message))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Message cannot be empty.");

        var (headers, headerError) = WebSocketConnection.ParseHeaders(headersJson);
        if (headerError is not null)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, headerError);

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, reply = (string?)null, durationMs = 0, dryRun = true });

        var sw = Stopwatch.StartNew();
        await using var ws = new WebSocketConnection();
        // headers is non-null here, because the error case returned above.
        try { await ws.ConnectAsync(url, headers!, ct); }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to connect to the WebSocket server. Check URL and headers.", ex);
        }

        try { await ws.SendTextAsync(message, ct); }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to send the WebSocket message. Check connection and message content.", ex);
        }

        string? reply = null;
        if (waitForReply)
        {
            // replyTimeoutMs covers only the wait for a reply and starts after the message has
            // been sent.
            using var timeout = new CancellationTokenSource(replyTimeoutMs);
            using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            // The first complete message after sending is taken as the reply, whatever it
            // contains. A Close frame leaves reply null, and so does a timeout through the catch
            // below. Both still end in Ok.
            try { reply = await ws.ReceiveTextAsync(linked.Token); }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested) { /* timeout, no reply */ }
            catch (Exception ex)
            {
                // This also catches cancellation through the caller's ct, so that ends as a
                // user-facing failure rather than propagating.
                return FailUser(node, "Unable to receive the WebSocket reply. Try increasing the reply timeout.", ex);
            }
        }

        await ws.CloseAsync();
        sw.Stop();
        // durationMs covers connect, send, the optional reply wait and close.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { ok = true, reply, durationMs = (int)sw.ElapsedMilliseconds });
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static string S(NodeInstance n, string k, string fb = "") =>
        n.Settings.GetValueOrDefault(k)?.ToString()?.Trim() ?? fb;

    /// <summary>
    /// A missing or non-numeric value falls back to the given default, which is 5000 for
    /// replyTimeoutMs.
    /// </summary>
    private static int I(NodeInstance n, string k, int fb) =>
        int.TryParse(n.Settings.GetValueOrDefault(k)?.ToString(), out var v) ? v : fb;

    private static bool B(NodeInstance n, string k, bool fb = false) =>
        bool.TryParse(n.Settings.GetValueOrDefault(k)?.ToString(), out var v) ? v : fb;
}
