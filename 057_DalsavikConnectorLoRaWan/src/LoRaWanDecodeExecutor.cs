/*
 * Turns an uplink arriving as a JsonElement, a JSON string or any other object into normalized
 * output for the "decode" capability. It reads the provider setting, resolves the input and
 * coerces it to a JsonElement. In dry-run mode it then returns a fixed sample; otherwise it hands
 * the element to LoRaWanShared to parse and shape. Missing or unparseable input yields a failed
 * step instead of a thrown exception.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.LoRaWan;

public sealed class LoRaWanDecodeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "lorawan";
    public override string CapabilityId => "decode";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var provider = LoRaWanShared.S(node.Settings, "provider", "auto");
        var input = ResolveInput(node, ctx);
        if (input is null)
        {
            Logger.LogWarning("[lorawan.decode] Missing uplink JSON for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Uplink JSON is required — connect a Webhook or LoRaWAN trigger upstream."));
        }

        JsonElement obj;
        try
        {
            // A JsonElement is used as is and a string is parsed. Any other object is serialized
            // and reparsed, so every input ends up as an element, and any exception here becomes a
            // failed outcome.
            obj = input is JsonElement je ? je
                : input is string s ? JsonDocument.Parse(s).RootElement
                : JsonDocument.Parse(JsonSerializer.Serialize<object?>(input)).RootElement;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[lorawan.decode] Failed to parse uplink JSON for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "The provided uplink JSON is invalid. Please verify the payload format."));
        }

        // Checked only after parsing, so invalid JSON still fails in a dry run. The sample reports
        // "ttn" when provider is "auto".
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    ok = true, provider = provider == "auto" ? "ttn" : provider,
                    devEui = "0123456789ABCDEF", deviceId = "sensor-01", applicationId = "my-app",
                    fPort = 1, frmPayload = "AQID", decodedPayload = new { temperature = 22.5 },
                    rssi = -80, snr = 7.5, frequency = "868100000",
                    receivedAt = DateTime.UtcNow, dryRun = true
                }));
        }

        var uplink = LoRaWanShared.ParseUplink(
            provider == "auto" ? LoRaWanShared.DetectProvider(obj) : provider, obj);
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            LoRaWanShared.UplinkToOutput(uplink)));
    }
}
