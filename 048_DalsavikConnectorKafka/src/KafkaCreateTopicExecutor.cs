/*
 * Creates a single Kafka topic from the node's topic, partitions and replicationFactor settings,
 * validating them before any broker contact. In Test mode it returns a simulated success without
 * connecting. Otherwise it builds an admin client from the node's connection settings and requests
 * the topic. A topic that already exists counts as success with created set to false, while other
 * failures are logged and returned as a user-facing failure.
 */
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Kafka;

/// <summary>Creates a Kafka topic when it does not already exist.</summary>
public sealed class KafkaCreateTopicExecutor : CapabilityExecutor
{
    public override string ConnectorId => "kafka";
    public override string CapabilityId => "createTopic";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var topic = KafkaConnectionHelper.S(node, "topic", "");
        // A value that does not parse as a short, such as "abc" or "40000" (above 32767), falls
        // back to 1, whereas "0" parses and is then rejected by the checks below.
        var partitions = short.TryParse(KafkaConnectionHelper.S(node, "partitions", "1"), out var p) ? p : (short)1;
        var replicationFactor = short.TryParse(KafkaConnectionHelper.S(node, "replicationFactor", "1"), out var r) ? r : (short)1;

        if (string.IsNullOrWhiteSpace(topic)) return Fail(node, "Topic name is required.");
        if (partitions < 1) return Fail(node, "Partitions must be at least 1.");
        if (replicationFactor < 1) return Fail(node, "Replication factor must be at least 1.");

        // Validation has already run, so Test mode still rejects bad settings but never opens a
        // broker connection.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return Ok(node, new { success = true, topic, created = true, simulated = true });

        var config = KafkaConnectionHelper.BuildClientConfig(node);
        using var admin = new AdminClientBuilder(config).Build();

        try
        {
            await admin.CreateTopicsAsync(new[]
            {
                new TopicSpecification
                {
                    Name = topic,
                    NumPartitions = partitions,
                    ReplicationFactor = replicationFactor
                }
            });
            return Ok(node, new { success = true, topic, created = true });
        }
        catch (CreateTopicsException ex) when (ex.Results.FirstOrDefault()?.Error.Code == ErrorCode.TopicAlreadyExists)
        {
            return Ok(node, new { success = true, topic, created = false, alreadyExists = true });
        }
        catch (CreateTopicsException ex)
        {
            var report = ex.Results.FirstOrDefault();
            // The broker's per-topic reason is preferred, and the exception message is used when
            // no report is present.
            var reason = report?.Error.Reason ?? ex.Message;
            Logger.LogError(ex, "[kafka.createTopic] Kafka topic creation failed for node '{NodeId}' (ErrorCode: {ErrorCode}, Reason: {Reason}).", node.NodeId, report?.Error.Code, reason);
            return FailUser(node, "Unable to create the Kafka topic. Check broker settings, topic name, and permissions.", ex, LogLevel.Warning, reason);
        }
        catch (Exception ex)
        {
            // Errors other than topic creation results, such as connection failures, carry no
            // broker reason.
            Logger.LogError(ex, "[kafka.createTopic] Kafka create topic error for node '{NodeId}'.", node.NodeId);
            return FailUser(node, "Unable to create the Kafka topic. Check broker settings, topic name, and permissions.", ex, LogLevel.Warning, null);
        }
    }

    /// <summary>
    /// Every outcome carries the node's id, type and label so the engine can attribute it to this
    /// step.
    /// </summary>
    private static StepOutcome Ok(NodeInstance n, object output)
        => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

    private static StepOutcome Fail(NodeInstance n, string msg)
        => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
}
