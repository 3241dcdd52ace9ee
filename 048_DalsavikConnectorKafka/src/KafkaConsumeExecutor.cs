/*
 * Runs the consume capability. It first validates the topic and group settings, then builds a
 * short-lived consumer, subscribes it, waits once for a single message and returns that message as
 * the step output. A JSON payload is exposed as a parsed element next to the raw string. Kafka and
 * other errors become user-facing failures, and once the consumer is built it is closed on every
 * path.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Kafka;

public sealed class KafkaConsumeExecutor : CapabilityExecutor
{
    public override string ConnectorId => "kafka";
    public override string CapabilityId => "consume";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var topic = KafkaConnectionHelper.S(node, "topic");
        var groupId = KafkaConnectionHelper.S(node, "groupId", "dalsavik-consumer");
        // A missing or non-integer timeoutMs falls back to 10000: "abc" gives 10000, while " 2500
        // " is trimmed by S and gives 2500.
        var timeoutMs = int.TryParse(KafkaConnectionHelper.S(node, "timeoutMs"), out var t) ? t : 10_000;
        if (string.IsNullOrWhiteSpace(topic)) return Task.FromResult(Fail(node, "Topic is required."));
        // S applies its fallback only to absent values, so a groupId set to blank still reaches
        // this check.
        if (string.IsNullOrWhiteSpace(groupId)) return Task.FromResult(Fail(node, "Consumer group is required."));

        // Validation runs return a placeholder output marked skipped, with null key and value,
        // without contacting a broker.
        if (ctx.ExecutionMode == ExecutionMode.BetaValidation)
            return Task.FromResult(Ok(node, new { ok = true, topic, key = (string?)null, value = (string?)null, partition = 0, offset = 0L, receivedAt = DateTime.UtcNow, skipped = true }));

        using var consumer = new Confluent.Kafka.ConsumerBuilder<string, string>(KafkaConnectionHelper.BuildConsumerConfig(node, groupId)).Build();
        try
        {
            consumer.Subscribe(topic);
            // Blocks the calling thread for up to timeoutMs even though the method returns a Task.
            // A null result means no message arrived in time.
            var result = consumer.Consume(TimeSpan.FromMilliseconds(timeoutMs));
            if (result is null || result.IsPartitionEOF)
                return Task.FromResult(Fail(node, $"Timeout: no Kafka message on '{topic}' within {timeoutMs}ms."));

            // value starts as the raw string and is replaced by the parsed root element only if
            // parsing succeeds; rawValue is always returned unchanged.
            var rawValue = result.Message.Value ?? string.Empty;
            object? value = rawValue;
            try
            {
                value = JsonDocument.Parse(rawValue).RootElement;
            }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex, "[kafka.consume] Message is not JSON — keeping string.");
            }

            return Task.FromResult(Ok(node, new
            {
                ok = true,
                topic = result.Topic,
                key = result.Message.Key,
                value,
                rawValue,
                partition = result.Partition.Value,
                offset = result.Offset.Value,
                receivedAt = DateTime.UtcNow,
            }));
        }
        catch (Confluent.Kafka.ConsumeException ex)
        {
            Logger.LogWarning(ex, "[kafka.consume] Kafka consume failed for node '{NodeId}'.", node.NodeId);
            // Caught before the general handler so that the Kafka error reason is passed on to the
            // outcome.
            return Task.FromResult(FailUser(node, "Unable to consume from Kafka. Check broker settings, topic, and permissions.", ex, Microsoft.Extensions.Logging.LogLevel.Warning, ex.Error.Reason));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[kafka.consume] Kafka consume error for node '{NodeId}'.", node.NodeId);
            return Task.FromResult(FailUser(node, "Unable to consume from Kafka. Check broker settings, topic, and consumer group.", ex));
        }
        finally
        {
            // Close has its own try, so a failure while leaving the group is only logged and
            // cannot replace the outcome already returned.
            try { consumer.Close(); }
            catch (Exception ex) { Logger.LogDebug(ex, "[kafka.consume] Consumer close failed (best effort)."); }
        }
    }

    /// <summary>
    /// Both helpers stamp the outcome with the node's id, type and label.
    /// </summary>
    private static StepOutcome Ok(NodeInstance n, object output) => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);
    private static StepOutcome Fail(NodeInstance n, string msg) => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
