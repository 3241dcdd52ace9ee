using Confluent.Kafka;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Kafka;

/// <summary>
/// Publishes a single message to a Kafka topic. Resolves the topic from
/// settings (literal string) and the message payload from the prior step's
/// output (or the literal <c>value</c> setting when set). Optionally takes
/// a message key — when set, Kafka hashes it to pick the partition, which
/// is what guarantees per-key ordering across consumers.
/// </summary>
public sealed class KafkaProduceExecutor : CapabilityExecutor
{
    public override string ConnectorId => "kafka";
    public override string CapabilityId => "produce";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var topic = KafkaConnectionHelper.S(node, "topic", "");
        var key   = KafkaConnectionHelper.S(node, "key",   "");
        // A literal value setting takes priority; only a blank value falls back to the prior
        // step's output.
        var value = KafkaConnectionHelper.S(node, "value", "");

        if (string.IsNullOrWhiteSpace(topic))
            return Fail(node, "Topic is required.");

        // When the caller leaves `value` blank, fall back to the prior
        // step's output so a downstream Api request → Kafka produce chain
        // Just Works without explicit wiring.
        if (string.IsNullOrWhiteSpace(value))
            value = ResolveInput(node, ctx)?.ToString() ?? "";

        // Test mode returns a fixed partition 0 and offset 0 with no broker contact, so these
        // numbers are not real placement.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return Ok(node, new { sent = true, topic, partition = 0, offset = 0L, simulated = true });

        var cfg = KafkaConnectionHelper.BuildProducerConfig(node);
        // One producer per step, disposed after the single delivery; ProduceAsync awaits the
        // broker acknowledgement before returning.
        using var producer = new ProducerBuilder<string, string>(cfg).Build();

        try
        {
            var message = new Message<string, string> { Value = value };
            // A blank key is left null so the message carries no key, and a whitespace-only key is
            // never sent.
            if (!string.IsNullOrWhiteSpace(key)) message.Key = key;

            var delivery = await producer.ProduceAsync(topic, message, ct);
            return Ok(node, new { sent = true, topic = delivery.Topic,
                                  partition = delivery.Partition.Value,
                                  offset = delivery.Offset.Value });
        }
        catch (ProduceException<string, string> kex)
        {
            Logger.LogError(kex, "[kafka.produce] Kafka produce failed for node '{NodeId}' (ErrorCode: {ErrorCode}, Reason: {Reason}).",
                node.NodeId, kex.Error.Code, kex.Error.Reason);
            return FailUser(node, "Unable to produce to Kafka. Check broker settings, topic, and message.", kex, Microsoft.Extensions.Logging.LogLevel.Warning, kex.Error.Reason);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[kafka.produce] Kafka produce error for node '{NodeId}'.", node.NodeId);
            return Fail(node, "Kafka produce error. Unable to complete the operation.");
        }
    }

    private static StepOutcome Ok(NodeInstance n, object output)
        => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

    private static StepOutcome Fail(NodeInstance n, string msg)
        => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
