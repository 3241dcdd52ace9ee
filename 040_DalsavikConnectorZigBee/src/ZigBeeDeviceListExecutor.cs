/*
 * Fetches the Zigbee2MQTT bridge's device list over MQTT. It connects with a fresh client,
 * subscribes to the bridge's devices topic, publishes an empty request and waits for the first
 * message on that topic, returning its parsed JSON as the step output. A TaskCompletionSource
 * links the receive handler to the waiting code, and a timer token ends the wait. Dry runs return
 * an empty list without touching the network, and any exception inside the try becomes a
 * user-facing warning failure.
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

public sealed class ZigBeeDeviceListExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "zigbee";
    public override string CapabilityId => "deviceList";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        string host  = MqttBrokerHostResolver.Resolve(s, (Dictionary<string, object>)device.Configuration);
        int    port  = int.TryParse(s.GetValueOrDefault("mqttPort")?.ToString(), out var p)   ? p : 1883;
        int timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 5000;

        const string responseTopic = "zigbee2mqtt/bridge/devices";
        const string requestTopic  = "zigbee2mqtt/bridge/request/devices/get";

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { devices = Array.Empty<object>(), dryRun = true });

        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();

        try
        {
            // Continuations run asynchronously, so the code after await tcs.Task does not run
            // inline inside the MQTT client's receive callback.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The handler is attached before connecting and subscribing, so no message can arrive
            // unobserved. Any message on the response topic completes the wait, whether or not it
            // answers this request, and TrySetResult ignores later ones.
            client.ApplicationMessageReceivedAsync += e =>
            {
                if (e.ApplicationMessage.Topic == responseTopic)
                {
                    var payload = e.ApplicationMessage.ConvertPayloadToString();
                    tcs.TrySetResult(payload);
                }

                return Task.CompletedTask;
            };

            await client.ConnectAsync(ZigBeeOptions.Build(s, host, port), ct);
            await client.SubscribeAsync(responseTopic, MqttQualityOfServiceLevel.AtMostOnce, ct);

            var request = new MqttApplicationMessageBuilder()
                .WithTopic(requestTopic)
                .Build();

            await client.PublishAsync(request, ct);

            // The timeout counts from after the publish. A cancelled ct also cancels the wait and
            // is reported below as a timeout, and a negative timeoutMs other than -1 throws here
            // and ends in the outer catch.
            using var timeoutCts = new CancellationTokenSource(timeoutMs);
            using var linked     = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            linked.Token.Register(() => tcs.TrySetCanceled());

            string rawJson;
            try
            {
                rawJson = await tcs.Task;
            }
            catch (OperationCanceledException)
            {
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Timeout: no device list within {timeoutMs}ms.");
            }

            await client.DisconnectAsync();

            var doc = JsonDocument.Parse(rawJson);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, doc.RootElement);
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to complete the MQTT operation. Check broker settings and device connectivity.",
                ex,
                level: LogLevel.Warning);
        }
    }
}
