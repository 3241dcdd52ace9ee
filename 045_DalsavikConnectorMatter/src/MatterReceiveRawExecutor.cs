/*
 * Performs a single UDP receive for a workflow node and returns the payload as lowercase hex,
 * together with the sender's address, port and receive time. Port and timeout come from node
 * settings through MatterExecutorHelpers. Preview runs echo those values without receiving
 * anything. A transport error, a timeout or an exception each becomes a failed StepOutcome with a
 * user-facing message.
 */
using MatterBridge.Integration;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Matter;

public sealed class MatterReceiveRawExecutor : CapabilityExecutor
{
    public override string ConnectorId => "matter";
    public override string CapabilityId => "receiveRaw";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var settings = node.Settings;
        var listenPort = MatterExecutorHelpers.ParseInt(settings, "listenPort", 5540);
        var timeoutMs = MatterExecutorHelpers.ParseInt(settings, "timeoutMs", 2000);

        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Preview)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                listenPort,
                timeoutMs,
                preview = true
            });
        }

        try
        {
            var components = new MatterBridgeComponents();
            // The timeout is clamped to at least 100 ms: 50 becomes 100 ms, while the default 2000
            // is kept.
            var request = new MatterTransportReceiveRequest
            {
                ListenPort = listenPort,
                Timeout = TimeSpan.FromMilliseconds(Math.Max(timeoutMs, 100))
            };

            var result = await components.Transport.ReceiveAsync(request, ct);
            // A failed result carries no exception, so null is passed; its error text, or a
            // placeholder when that is null, goes to FailUser as extra detail.
            if (!result.IsSuccess)
            {
                var error = result.Error ?? "unknown transport error";
                return FailUser(node,
                    "Unable to receive a Matter payload. Check the listen port, timeout, and network path.",
                    null,
                    LogLevel.Warning,
                    error);
            }

            var payload = result.Payload.ToArray();
            // ToHexString yields uppercase, so it is lowered here; bytes 0xAB 0x01 give "ab01".
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                bytesReceived = result.BytesReceived,
                payloadHex = Convert.ToHexString(payload).ToLowerInvariant(),
                remoteAddress = result.RemoteAddress.ToString(),
                remotePort = result.RemotePort,
                receivedAt = result.ReceivedAt
            });
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // As in discovery, only a cancellation not requested through ct is reported as a
            // timeout; one requested through ct falls to the general catch.
            Logger.LogWarning("[matter.receiveRaw] Receive timed out after {TimeoutMs}ms for node '{NodeId}'.", timeoutMs, node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Matter receive timed out. Try increasing timeoutMs or check the listen port.");
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to receive a Matter payload. Check the listen port, timeout, and network path.",
                ex,
                LogLevel.Warning);
        }
    }
}
