/*
 * Turns deliveries from one RabbitMQ queue into an asynchronous stream of trigger events.
 * ListenAsync reads connection settings from the config dictionary, opens a connection and
 * channel, and registers a consumer. The consumer's callback writes each delivery into an
 * in-memory channel, which the enumerator reads and yields. Once enumeration stops, the finally
 * block completes that channel and disposes the broker channel, then the connection.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Dalsavik.Connector.RabbitMq
{
    public sealed class RabbitMqEventTrigger : ITrigger
    {
        public string TypeId => "RabbitMqEventTrigger";
        public string Title => "RabbitMQ Event";
        public string Icon => "🐰";
        public string Color => "#FF6600";
        public string Description => "Fires when a message arrives on a subscribed RabbitMQ queue.";

        private static readonly ILogger _log =
            Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        /// <summary>
        /// Setting names here match the keys ListenAsync reads from its config dictionary.
        /// </summary>
        public IEnumerable<SettingDefinition> Properties =>
        [
            new() { Name = "host",        Label = "Host",         Type = "text",     Required = true, DefaultValue = "localhost" },
            new() { Name = "port",        Label = "Port",         Type = "number",   DefaultValue = "5672" },
            new() { Name = "username",    Label = "Username",     Type = "text",     DefaultValue = "guest" },
            new() { Name = "password",    Label = "Password",     Type = "password", IsSecret = true },
            new() { Name = "virtualHost", Label = "Virtual Host", Type = "text",     DefaultValue = "/" },
            new() { Name = "queue",       Label = "Queue",        Type = "text",     Required = true, Placeholder = "orders.inbound" },
        ];

        public async IAsyncEnumerable<TriggerEvent> ListenAsync(
            Dictionary<string, object?> config,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Missing keys fall back to defaults, and so does a port that does not parse: a port
            // of "abc" becomes 5672. A missing password becomes "guest".
            var host = config.GetValueOrDefault("host")?.ToString() ?? "";
            var port = int.TryParse(config.GetValueOrDefault("port")?.ToString(), out var p) ? p : 5672;
            var user = config.GetValueOrDefault("username")?.ToString() ?? "guest";
            var pass = config.GetValueOrDefault("password")?.ToString() ?? "guest";
            var vhost = config.GetValueOrDefault("virtualHost")?.ToString() ?? "/";
            var queue = config.GetValueOrDefault("queue")?.ToString() ?? "";

            // A blank host or queue ends the stream with no events and without contacting the
            // broker.
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(queue))
                yield break;

            // Unbounded, so TryWrite in the callback never blocks or rejects while the writer is
            // open; items pile up if the consumer of the stream reads slowly.
            var events = Channel.CreateUnbounded<TriggerEvent>();

            var factory = new ConnectionFactory
            {
                HostName = host, Port = port, UserName = user, Password = pass, VirtualHost = vhost
            };

            IConnection? connection = null;
            IChannel? ch = null;

            try
            {
                connection = await factory.CreateConnectionAsync(cancellationToken);
                ch = await connection.CreateChannelAsync(cancellationToken: cancellationToken);

                var consumer = new AsyncEventingBasicConsumer(ch);
                // Runs on the client's delivery path and only enqueues, so it returns a completed
                // task straight away.
                consumer.ReceivedAsync += (_, ea) =>
                {
                    var body = Encoding.UTF8.GetString(ea.Body.ToArray());
                    object parsed = body;
                    // A body that is valid JSON is exposed as a JsonElement; anything else stays
                    // the decoded string, and raw always carries the string.
                    try { parsed = JsonDocument.Parse(body).RootElement; }
                    catch (JsonException ex) { _log.LogDebug(ex, "[RabbitMqEventTrigger] Message payload is not JSON — keeping raw string."); }

                    events.Writer.TryWrite(new TriggerEvent
                    {
                        TriggerTypeId = TypeId,
                        Payload = new
                        {
                            queue,
                            routingKey = ea.RoutingKey,
                            message = parsed,
                            raw = body,
                            receivedAt = DateTime.UtcNow
                        }
                    });
                    return Task.CompletedTask;
                };

                // With autoAck the broker counts each message as handled once delivered, so
                // messages still buffered in the channel are lost if the stream stops.
                await ch.BasicConsumeAsync(queue, autoAck: true, consumer, cancellationToken);

                // Stops when the token is cancelled (throwing OperationCanceledException) or when
                // the caller stops enumerating; either way the finally block runs.
                await foreach (var evt in events.Reader.ReadAllAsync(cancellationToken))
                    yield return evt;
            }
            finally
            {
                // Completing the writer first makes any delivery arriving during teardown fail
                // TryWrite and be dropped instead of buffered.
                events.Writer.TryComplete();
                if (ch is not null) await ch.DisposeAsync();
                if (connection is not null) await connection.DisposeAsync();
            }
        }
    }
}
