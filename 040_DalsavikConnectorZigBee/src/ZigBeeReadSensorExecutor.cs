/*
 * Reads one Zigbee2MQTT device's state over MQTT. It subscribes to the device's topic, publishes a
 * get request for either one field or the state, and waits for the first message on that topic,
 * bounded by timeoutMs. The message is parsed as JSON and returned either as a single field value
 * or as the whole payload with its topic and a receive time. Broker options come from
 * ZigBeeOptions and the host from MqttBrokerHostResolver.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Protocol;
using Dalsavik.Core.Connectors;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ZigBee;

public sealed class ZigBeeReadSensorExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "zigbee";
    public override string CapabilityId => "readSensor";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        string host   = MqttBrokerHostResolver.Resolve(s, (Dictionary<string, object>)device.Configuration);
        int    port   = int.TryParse(s.GetValueOrDefault("mqttPort")?.ToString(), out var p) ? p : 1883;
        // The node setting wins whenever it is present. A missing one falls back to the device's
        // display name, but an empty string stays empty and fails the check below.
        string deviceName = s.GetValueOrDefault("deviceName")?.ToString() ?? device.DisplayName;
        // A missing or whitespace-only valueField becomes null, which means the whole payload is
        // returned.
        string? field = s.GetValueOrDefault("valueField")?.ToString() is string f && !string.IsNullOrWhiteSpace(f)
                        ? f : null;
        int timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 5000;

        if (string.IsNullOrWhiteSpace(deviceName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device name is required.");

        // Dry runs still validate the device name, then return the topic with a null payload
        // without contacting the broker.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            var dryTopic = $"zigbee2mqtt/{deviceName}";
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                device      = deviceName,
                topic       = dryTopic,
                payload     = (object?)null,
                received_at = DateTime.UtcNow,
                dryRun      = true,
            });
        }

        var stateTopic = $"zigbee2mqtt/{deviceName}";

        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();

        try
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            client.ApplicationMessageReceivedAsync += e =>
            {
                var msg = e.ApplicationMessage;

                // Only an exact match of the device topic completes the wait. Any message on that
                // topic counts, including one the get request did not trigger.
                if (msg.Topic == stateTopic)
                {
                    var payload = msg.ConvertPayloadToString();
                    tcs.TrySetResult(payload);
                }

                return Task.CompletedTask;
            };

            await client.ConnectAsync(ZigBeeOptions.Build(s, host, port), ct);
            await client.SubscribeAsync(stateTopic , MqttQualityOfServiceLevel.AtMostOnce, ct);

            // Request the device to publish its current state
            var getTopic   = $"zigbee2mqtt/{deviceName}/get";
            // With field temperature the payload is {"temperature":""}; JsonSerializer.Serialize
            // quotes and escapes the name. With no field, the request asks for state.
            var getPayload = string.IsNullOrWhiteSpace(field)
                ? "{\"state\":\"\"}"
                : $"{{{JsonSerializer.Serialize(field)}:\"\"}}";

            var msg = new MqttApplicationMessageBuilder()
                .WithTopic(getTopic)
                .WithPayload(getPayload)
                .Build();

            await client.PublishAsync(msg, ct);

            using var timeoutCts   = new CancellationTokenSource(timeoutMs);
            using var linked       = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            // As in the device-list executor, a cancelled ct also ends the wait and is reported as
            // a timeout.
            linked.Token.Register(() => tcs.TrySetCanceled());

            string rawJson;
            try
            {
                rawJson = await tcs.Task;
            }
            catch (OperationCanceledException)
            {
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Timeout: no message from '{deviceName}' within {timeoutMs}ms.");
            }

            await client.DisconnectAsync();

            var doc = JsonDocument.Parse(rawJson);

            // If the field is missing from the message, control falls through to the full payload.
            // value comes from JsonElement.ToString, so a number 21.5 becomes the string 21.5 and
            // a nested object becomes its raw JSON text.
            if (!string.IsNullOrWhiteSpace(field) &&
                doc.RootElement.TryGetProperty(field, out var fieldVal))
            {
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    device   = deviceName,
                    field,
                    value    = fieldVal.ToString(),
                });
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                device      = deviceName,
                topic       = stateTopic,
                payload     = doc.RootElement,
                received_at = DateTime.UtcNow,
            });
        }
        catch (Exception ex)
        {
            return FailUser(node,
                $"Unable to complete the MQTT operation. Check broker settings and device connectivity.",
                ex,
                level: LogLevel.Warning);
        }
    }
}
