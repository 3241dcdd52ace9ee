/*
 * Publishes a single text message to RabbitMQ as one workflow step. ExecuteAsync reads connection
 * and routing settings from the node, chooses the message body, and checks the required fields. A
 * dry run returns before any connection is made. Otherwise it opens a short-lived connection and
 * channel, publishes once, and disposes both. Each outcome, including a broker error, comes back
 * as a StepOutcome instead of an exception.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using RabbitMQ.Client;
using System.Text;

namespace Dalsavik.Connector.RabbitMq
{
    public sealed class RabbitMqPublishExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "rabbitmq";
        public override string CapabilityId => "publish";

        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance device,
            global::Dalsavik.Core.Engine.ExecutionContext ctx,
            CancellationToken ct)
        {
            var host = node.Settings.GetValueOrDefault("host")?.ToString() ?? "";
            var port = int.TryParse(node.Settings.GetValueOrDefault("port")?.ToString(), out var p) ? p : 5672;
            var user = node.Settings.GetValueOrDefault("username")?.ToString() ?? "guest";
            var pass = node.Settings.GetValueOrDefault("password")?.ToString() ?? "guest";
            var vhost = node.Settings.GetValueOrDefault("virtualHost")?.ToString() ?? "/";
            var exchange = node.Settings.GetValueOrDefault("exchange")?.ToString() ?? "";
            var routingKey = node.Settings.GetValueOrDefault("routingKey")?.ToString() ?? "";
            // String comparison is exact and case-sensitive, so only the text "false" turns
            // persistence off; "False" or a missing value leaves it on.
            var persistent = node.Settings.GetValueOrDefault("persistent")?.ToString() != "false";

            var input = ResolveInput(node, ctx);
            // A non-empty message setting wins over the resolved input; otherwise the input's
            // ToString is sent, or an empty body if there is no input.
            var message = node.Settings.GetValueOrDefault("message")?.ToString();
            if (string.IsNullOrEmpty(message))
                message = input?.ToString() ?? "";

            // Validation comes before the dry-run check, so dry runs still fail on a missing host
            // or routing key. An empty exchange is allowed and means the default exchange.
            if (string.IsNullOrWhiteSpace(host))
            {
                Logger.LogWarning("[rabbitmq.publish] Missing host for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Host is required.");
            }

            if (string.IsNullOrWhiteSpace(routingKey))
            {
                Logger.LogWarning("[rabbitmq.publish] Missing routingKey for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Routing Key is required.");
            }

            if (ctx.ExecutionMode == Core.Engine.ExecutionMode.DryRun)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { dryRun = true, status = "dry-run", exchange, routingKey, messageSent = true });

            try
            {
                // A new connection is made on every execution; await using disposes the channel,
                // then the connection, on every exit path.
                var factory = new ConnectionFactory { HostName = host, Port = port, UserName = user, Password = pass, VirtualHost = vhost };
                await using var connection = await factory.CreateConnectionAsync(ct);
                await using var channel = await connection.CreateChannelAsync(cancellationToken: ct);

                var props = new BasicProperties { Persistent = persistent };
                var body = Encoding.UTF8.GetBytes(message);

                // With mandatory false, a message that no queue binding matches is not returned to
                // the publisher.
                await channel.BasicPublishAsync(exchange: exchange, routingKey: routingKey,
                    mandatory: false, basicProperties: props, body: body, cancellationToken: ct);

                // For an empty exchange and routing key "orders.inbound" this gives "published to
                // (default)/orders.inbound".
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { success = true, result = $"published to {(string.IsNullOrEmpty(exchange) ? "(default)" : exchange)}/{routingKey}" });
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, becomes a failed step with a generic
                // message; the details appear only in the log.
                Logger.LogError(ex, "[rabbitmq.publish] RabbitMQ publish failed for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "RabbitMQ publish failed due to a connection or broker error. Please verify RabbitMQ settings and try again.");
            }
        }
    }
}
