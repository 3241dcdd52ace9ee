/*
 * Waits for a single message on an MQTT topic or filter and returns it as the step's output.
 * Settings are read with fallbacks, a blank topic fails at once, and test mode returns a mock
 * without touching the network. Otherwise a fresh client connects and subscribes, then awaits a
 * TaskCompletionSource. The message handler completes it with the first arrival, or a linked
 * timeout-and-caller token cancels it. The payload is parsed as JSON when possible and kept as
 * text when not.
 */
namespace Dalsavik.Connector.Mqtt;

using System.Text.Json;

using global::Dalsavik.Core.Connectors;
using global::Dalsavik.Core.Engine;

using Microsoft.Extensions.Logging;

using MQTTnet;
using MQTTnet.Protocol;

public sealed class MqttSubscribeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "mqtt";
    public override string CapabilityId => "subscribe";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var host = s.GetValueOrDefault("host")?.ToString() ?? "localhost";
        var port = int.TryParse(s.GetValueOrDefault("port")?.ToString(), out var sport) ? sport : 1883;
        var topic = s.GetValueOrDefault("topic")?.ToString();
        // Missing or non-integer values give 10000 ms; 0 cancels as soon as the wait begins, and
        // -1 waits with no timeout.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var to) ? to : 10_000;

        if (string.IsNullOrWhiteSpace(topic))
        {
            Logger.LogWarning("[mqtt.subscribe] Missing topic for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "MQTT topic is required.");
        }

        // Test mode — return mock message
        if (ctx.ExecutionMode == ExecutionMode.TestMode)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { topic, payload = (object?)null, raw = "", received_at = DateTime.UtcNow, mocked = true });

        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();

        try
        {
            // Continuations run asynchronously so the code after await tcs.Task, which disconnects
            // the client, does not run inline inside the client's message handler that calls
            // TrySetResult.
            var tcs = new TaskCompletionSource<(string topic, string raw)>(TaskCreationOptions.RunContinuationsAsynchronously);

            client.ApplicationMessageReceivedAsync += e =>
            {
                // Only the first message counts because TrySetResult ignores later ones; a null
                // payload becomes an empty string.
                tcs.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString() ?? string.Empty));
                return Task.CompletedTask;
            };

            try
            {
                var opts = new MqttClientOptionsBuilder()
                    .WithTcpServer(host, port)
                    .WithClientId($"dalsavik-sub-{Guid.NewGuid():N}")
                    .Build();

                await client.ConnectAsync(opts, ct);
                await client.SubscribeAsync(topic, MqttQualityOfServiceLevel.AtMostOnce, ct);

                // The timeout starts only after connect and subscribe finish, so their time is not
                // counted in timeoutMs.
                using var timeoutCts = new CancellationTokenSource(timeoutMs);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

                // Cancelling the task makes the await below throw TaskCanceledException, an
                // OperationCanceledException, which the timeout branch catches.
                linked.Token.Register(() => tcs.TrySetCanceled());

                var (rcvTopic, rawPayload) = await tcs.Task;
                await client.DisconnectAsync();

                object? parsed = null;
                // An empty payload fails JSON parsing and is kept as the empty string; a payload
                // of 42 parses to a number element, not an object.
                try { parsed = JsonDocument.Parse(rawPayload).RootElement; }
                catch (JsonException ex)
                {
                    Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Payload is not JSON — keeping raw string.", ConnectorId, CapabilityId);
                    parsed = rawPayload;
                }

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { topic = rcvTopic, payload = parsed, received_at = DateTime.UtcNow });
            }
            catch (OperationCanceledException ex)
            {
                // Caller cancellation also lands here, so it is reported with the same no-message
                // text as a real timeout.
                Logger.LogWarning(ex, "[mqtt.subscribe] Timeout waiting for MQTT message on topic '{Topic}' for node '{NodeId}'.", topic, node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"No MQTT message received on '{topic}' within {timeoutMs}ms.");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[mqtt.subscribe] MQTT subscribe failed for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "MQTT subscribe failed due to a connection or broker error. Please verify MQTT settings and try again.");
            }
        }
        finally
        {
        }
    }
}
