using System.Text;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ZigBee;

/// <summary>
/// Executor for <c>zigbee.sendCommand</c>.
/// No direct ZigBee driver library is needed — the node publishes to the Zigbee2MQTT
/// topic that the coordinator subscribes to, and Zigbee2MQTT relays the message over
/// the ZigBee mesh to the device.
///
/// Topic    : zigbee2mqtt/{deviceName}/set
///
/// Fixed ON/OFF/Toggle buttons: payload is a static {"state":"ON"} etc.
/// Freeform command: user supplies arbitrary JSON payload.
/// </summary>
public sealed class ZigBeeSendCommandExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "zigbee";
    public override string CapabilityId => "sendCommand";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var host = MqttBrokerHostResolver.Resolve(s, device.Configuration, "mqttHost", "host");
        // A missing or non-numeric port falls back to 1883; a missing or non-numeric QoS falls
        // back to 1. QoS is cast to MqttQualityOfServiceLevel without a range check.
        var port = int.TryParse(s.GetValueOrDefault("mqttPort")?.ToString(), out var p) ? p : 1883;
        var deviceName = s.GetValueOrDefault("deviceName")?.ToString()?.Trim();
        var qos        = int.TryParse(s.GetValueOrDefault("qos")?.ToString(), out var q) ? q : 1;
        var inputValue = ResolveInput(node, ctx);

        Logger.LogDebug("[zigbee.sendCommand] Entry — node='{NodeId}' device='{DeviceName}' host={Host}:{Port}",
            node.NodeId, deviceName, host, port);

        // Fall back to the bound device's display name if the node doesn't specify one
        if (string.IsNullOrWhiteSpace(deviceName)
            && device.DeviceInstanceId != DeviceInstance.Unbound.DeviceInstanceId)
        {
            deviceName = device.DisplayName;
        }

        // Checked after the fallback, so a node with no name only fails when no device is bound or
        // the bound device's display name is blank.
        if (string.IsNullOrWhiteSpace(deviceName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Device name is required. Open the node settings and fill in 'Device Name / IEEE' (e.g. '0xa4c138aea27fcab2').");

        // A deviceName of "lamp" gives the topic zigbee2mqtt/lamp/set.
        var topic = $"zigbee2mqtt/{deviceName}/set";

        // Build the default JSON payload from the preset command or free-form payload field
        var command = s.GetValueOrDefault("command")?.ToString();
        // A command other than on, off or toggle, including a missing one, sends the free-form
        // payload field, or "{}" when that is empty.
        string jsonPayload = command switch
        {
            "on"     => "{\"state\":\"ON\"}",
            "off"    => "{\"state\":\"OFF\"}",
            "toggle" => "{\"state\":\"TOGGLE\"}",
            _        => s.GetValueOrDefault("payload")?.ToString() ?? "{}",
        };

        // The WhatIf result uses the preset payload only, because this return comes before the
        // input merge; a simulated run never connects to the broker and reports isSimulated =
        // true.
        if (ctx.ExecutionMode == ExecutionMode.WhatIf)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { device = deviceName, topic, payload = jsonPayload, publishedAtUtc = DateTime.UtcNow, isSimulated = true });
        }

        // Merge input: string = raw JSON body; object = serialise then deep-merge over preset
        if (inputValue is not null)
        {
            try
            {
                string incoming = inputValue is string str ? str : JsonSerializer.Serialize(inputValue);
                // When Merge returns null the preset payload is kept, and any exception in
                // serialising or merging is logged at debug level only, so bad input never fails
                // the step.
                jsonPayload = ZigBeeJson.Merge(jsonPayload, incoming) ?? jsonPayload;
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "[zigbee.sendCommand] Input merge failed for node '{Id}' — using preset payload.", node.NodeId);
            }
        }

        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();

        try
        {
            var connectOptions = ZigBeeOptions.Build(s, host, port);

            await client.ConnectAsync(connectOptions, ct);

            await client.PublishAsync(
                new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(Encoding.UTF8.GetBytes(jsonPayload))
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                    .Build(),
                ct);

            // Disconnect uses CancellationToken.None so the publish that already went out is
            // followed by a clean broker disconnect even if the step's token was cancelled after
            // publishing.
            await client.DisconnectAsync(cancellationToken: CancellationToken.None);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { device = deviceName, topic, payload = jsonPayload, publishedAtUtc = DateTime.UtcNow });
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to complete the MQTT operation. Check broker settings and device connectivity.",
                ex);
        }
    }
}
