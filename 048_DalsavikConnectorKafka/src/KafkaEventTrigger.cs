using System.Runtime.CompilerServices;
using System.Text.Json;
using Confluent.Kafka;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.Kafka;

/// <summary>
/// Polls a Kafka consumer and emits one TriggerEvent per message on the
/// configured topic. The payload is {topic, key, value (parsed JSON when
/// possible, string otherwise), valueRaw, partition, offset, timestampUtc}.
///
/// Cancel signal: the listener's cancellation token is the only
/// shutdown path. The <c>Consume</c> loop checks it between polls and breaks
/// cleanly when fired. The consumer is closed on the way out.
///
/// Threading: one IConsumer per ListenAsync invocation; instances are not
/// shared across triggers.
/// </summary>
public sealed class KafkaEventTrigger : ITrigger
{
    public string TypeId => "KafkaEventTrigger";
    public string Title => "Kafka Event";
    public string Icon => "📨";
    public string Color => "#231F20";
    public string Description => "Fires when a message arrives on a subscribed Kafka topic.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        new()
        {
            Name         = "bootstrapServers",
            Label        = "Bootstrap Servers",
            Type         = "text",
            Required     = true,
            DefaultValue = "localhost:9092"
        },
        new()
        {
            Name        = "topic",
            Label       = "Topic",
            Type        = "text",
            Required    = true,
            Placeholder = "events.orders"
        },
        new()
        {
            Name         = "groupId",
            Label        = "Consumer Group",
            Type         = "text",
            Required     = true,
            DefaultValue = "dalsavik-trigger"
        },
        new()
        {
            Name         = "securityProtocol",
            Label        = "Security Protocol",
            Type         = "text",
            DefaultValue = "PLAINTEXT"
        },
        new()
        {
            Name         = "saslUsername",
            Label        = "SASL Username",
            Type         = "text"
        },
        new()
        {
            Name         = "saslPassword",
            Label        = "SASL Password",
            Type         = "password",
            IsSecret     = true
        }
    ];

    private static readonly ILogger _log = NullLogger.Instance;

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Pre-read the topic + group once. Both come from per-listener
        // settings; they don't change for the listener's lifetime.
        var probeNode = new NodeInstance { NodeId = "trigger", NodeType = "trigger.kafka", Label = "Kafka Event", Settings = config };
        // An empty default lets a missing topic reach the blank check below and end the stream
        // without building a consumer.
        var topic     = KafkaConnectionHelper.S(probeNode, "topic", "");
        var groupId   = KafkaConnectionHelper.S(probeNode, "groupId", "dalsavik-trigger");

        if (string.IsNullOrWhiteSpace(topic))
        {
            // Without a topic there is nothing to subscribe to.
            yield break;
        }

        // The group id decides offset sharing: listeners with the same group split a topic's
        // partitions instead of each receiving every message.
        var consumerCfg = KafkaConnectionHelper.BuildConsumerConfig(config, groupId);

        using var consumer = new ConsumerBuilder<string, string>(consumerCfg).Build();
        consumer.Subscribe(topic);

        try
        {
            // This check covers a token that is already cancelled; while blocked in Consume,
            // cancellation arrives as the exception handled below.
            while (!cancellationToken.IsCancellationRequested)
            {
                ConsumeResult<string, string>? result = null;
                try
                {
                    // Consume blocks until a message arrives or the token
                    // fires, so cancellation is observed between polls.
                    result = consumer.Consume(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Partition-EOF markers and empty polls carry no message and must not fire a
                // workflow.
                if (result is null || result.IsPartitionEOF) continue;

                // A null value becomes an empty string, which fails JSON parsing and is emitted as
                // an empty string.
                var raw = result.Message.Value ?? string.Empty;
                object parsed = raw;
                // Anything that is not valid JSON, plain text included, stays as the raw string;
                // valueRaw always carries the original text either way.
                try { parsed = JsonDocument.Parse(raw).RootElement; }
                catch (JsonException ex) { _log.LogDebug(ex, "[kafka.trigger] Payload is not JSON — keeping string."); }

                yield return new TriggerEvent
                {
                    TriggerTypeId = TypeId,
                    Payload = new
                    {
                        topic        = result.Topic,
                        key          = result.Message.Key,
                        value        = parsed,
                        valueRaw     = raw,
                        partition    = result.Partition.Value,
                        offset       = result.Offset.Value,
                        timestampUtc = DateTime.UtcNow
                    }
                };
            }
        }
        finally
        {
            // Close runs on cancellation, on a consumer that stops enumerating early, and on
            // exceptions; a failed close is logged and ignored so it cannot hide the original
            // exception.
            try { consumer.Close(); }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[kafka.trigger] Consumer close failed (best effort).");
            }
        }
    }
}
