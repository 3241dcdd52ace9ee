/*
 * Runs the consume capability as a single workflow step. It reads connection and queue settings
 * from the node, rejects a missing host or queue, and in simulated mode returns an empty result
 * without contacting the broker. Otherwise it opens a connection and channel, makes one basic.get
 * call, and turns the result or any exception into a StepOutcome.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using RabbitMQ.Client;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.RabbitMq;

/// <summary>
/// Consumes (reads) a single pending message from a RabbitMQ queue.
///
/// Uses <c>basic.get</c> (synchronous polling) rather than a long-lived consumer loop,
/// which is the appropriate pattern for workflow steps.
/// </summary>
public sealed class RabbitMqConsumeExecutor : CapabilityExecutor
{
    /// <summary>
    /// These two ids must equal the definition's "rabbitmq" and "consume" strings for the engine to
    /// pair this executor with that contract.
    /// </summary>
    public override string ConnectorId => "rabbitmq";
    public override string CapabilityId => "consume";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        string host = node.Settings.GetValueOrDefault("host")?.ToString() ?? "";
        // A missing or non-numeric value falls back to 5672. For example, "abc" fails TryParse, so
        // the port becomes 5672, while "5673" parses to 5673.
        int port = int.TryParse(node.Settings.GetValueOrDefault("port")?.ToString(), out int p) ? p : 5672;
        // The "guest" fallback applies only when the setting is absent. A setting stored as an
        // empty string stays empty.
        string username = node.Settings.GetValueOrDefault("username")?.ToString() ?? "guest";
        string password = node.Settings.GetValueOrDefault("password")?.ToString() ?? "guest";
        string virtualHost = node.Settings.GetValueOrDefault("virtualHost")?.ToString() ?? "/";
        string queue = node.Settings.GetValueOrDefault("queue")?.ToString() ?? "";
        // Auto-ack is on unless the value is exactly "false". The comparison is ordinal, so
        // "False" or a missing setting both give true.
        bool autoAck = node.Settings.GetValueOrDefault("autoAck")?.ToString() != "false";

        // Validation runs before the simulation check, so simulated runs also fail when host or
        // queue is missing.
        if (string.IsNullOrWhiteSpace(host))
        {
            Logger.LogWarning("[rabbitmq.consume] Missing host for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Host is required.");
        }

        if (string.IsNullOrWhiteSpace(queue))
        {
            Logger.LogWarning("[rabbitmq.consume] Missing queue for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Queue is required.");
        }

        // Simulation never opens a connection and always reports no message. It also adds queue
        // and simulated fields that are not in the declared schema.
        if (ctx.ExecutionMode == ExecutionMode.Simulated)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                hasMessage = false,
                queue,
                simulated = true,
            });
        }

        try
        {
            var factory = new ConnectionFactory
            {
                HostName = host,
                Port = port,
                UserName = username,
                Password = password,
                VirtualHost = virtualHost,
            };

            // The await using declarations dispose the channel, then the connection, when the
            // method exits, including when an exception is thrown.
            await using var connection = await factory.CreateConnectionAsync(ct);
            await using var channel = await connection.CreateChannelAsync(cancellationToken: ct);

            // With autoAck false, the message is delivered but never acknowledged. Disposing the
            // channel afterwards makes the broker requeue it, so later polls can return it again.
            var result = await channel.BasicGetAsync(queue, autoAck: autoAck, ct);

            // A null result means the queue had no message ready.
            if (result is null)
            {
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    ok = true,
                    hasMessage = false,
                });
            }

            // Bytes that are not valid UTF-8 are replaced with U+FFFD, so binary payloads are not
            // preserved.
            string payload = Encoding.UTF8.GetString(result.Body.ToArray());

            // receivedAt is the local UTC clock at read time in round-trip "O" format, not a
            // broker or message timestamp.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                hasMessage = true,
                payload,
                routingKey = result.RoutingKey,
                receivedAt = DateTime.UtcNow.ToString("O"),
            });
        }
        catch (Exception ex)
        {
            // Cancellation through ct also ends up here, so it is logged as an error and returned
            // as a failed step.
            Logger.LogError(ex, "[rabbitmq.consume] RabbitMQ consume failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(
                node.NodeId,
                node.NodeType,
                node.Label,
                "RabbitMQ consume failed due to a connection or broker error. Please verify RabbitMQ settings and try again.");
        }
    }
}
