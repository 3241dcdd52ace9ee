/*
 * Sends a hex-encoded payload to a device over the Matter bridge transport, using an IP address
 * and port taken from node settings and device configuration. Bad addresses or payloads end the
 * step before any network work. Test mode returns a simulated result without sending. A failed
 * transport response and a thrown exception produce the same user-facing message.
 */
using System.Net;
using MatterBridge.Core.Models;
using MatterBridge.Integration;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Matter;

/// <summary>
/// Sends a raw Matter payload to a device over the Matter transport.
/// </summary>
public sealed class MatterSendRawExecutor : CapabilityExecutor
{
    public override string ConnectorId => "matter";
    public override string CapabilityId => "sendRaw";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node,
        DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // An unresolved address becomes an empty string, so the TryParse check below rejects it
        // instead of passing null on.
        var address = MatterExecutorHelpers.ResolveAddress(settings, (Dictionary<string, object>)device.Configuration) ?? string.Empty;
        // 5540 is given to ResolvePort as its fallback value.
        var port = MatterExecutorHelpers.ResolvePort(settings, (Dictionary<string, object>)device.Configuration, 5540);
        var payloadHexRaw = settings.GetValueOrDefault("payloadHex")?.ToString() ?? string.Empty;

        // TryParse accepts only IPv4 or IPv6 literals, so a host name is rejected here.
        if (!IPAddress.TryParse(address, out var ipAddress))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Invalid device address. Use a valid IPv4 or IPv6 address.");
        }

        byte[] bytes;
        try
        {
            bytes = MatterExecutorHelpers.ParseHexPayload(payloadHexRaw);
        }
        catch (Exception ex)
        {
            // Malformed payloads are input errors, so they are logged at Debug rather than
            // Warning.
            return FailUser(node, "Invalid payloadHex. Use an even-length hex string (spaces, colons, and 0x prefix are allowed).", ex,
                level: Microsoft.Extensions.Logging.LogLevel.Debug);
        }

        // Address and payload validation still run in test mode, so bad input fails there too.
        if (ctx.ExecutionMode == ExecutionMode.Test)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    address = ipAddress.ToString(),
                    port,
                    byteLength = bytes.Length,
                    simulated = true
                });
        }

        try
        {
            // A new bridge is created for each execution, so no state carries over between calls.
            var bridge = new MatterBridgeComponents();
            var response = await bridge.Transport.SendAsync(
                ipAddress,
                port,
                bytes,
                ct);

            if (!response.IsSuccess)
            {
                // When the response gives no error text, a fixed placeholder becomes the technical
                // detail.
                var err = response.Error ?? "unknown transport error";
                return FailUser(node,
                    "Unable to send the Matter payload. Check the device address, port, and network path.",
                    ex: null,
                    level: Microsoft.Extensions.Logging.LogLevel.Warning, technicalDetail: err);
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                address = ipAddress.ToString(),
                port,
                byteSent = response.BytesSent,
                sentAt = response.SentAt
            });
        }
        catch (Exception ex)
        {
            // Any exception from creating the bridge or sending, including cancellation, gets the
            // same message as a failed response.
            return FailUser(node,
                "Unable to send the Matter payload. Check the device address, port, and network path.",
                ex, level: Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }
}
