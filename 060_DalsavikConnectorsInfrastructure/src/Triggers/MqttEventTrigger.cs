/*
 * Connects to an MQTT broker, subscribes to one topic filter, and streams each received message as
 * a trigger event until the caller cancels or the connection drops. The client's receive callback
 * pushes events into an unbounded channel, and the async iterator reads that channel and yields
 * them. As a result, message arrival is decoupled from how fast the consumer reads. A disconnect
 * completes the channel with an error, so enumeration ends by throwing. The finally block closes
 * the channel and disconnects if still connected.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using MQTTnet;
using MQTTnet.Protocol;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

public class MqttEventTrigger : ITrigger
{
    public string TypeId => "MqttEventTrigger";
    public string Title => "MQTT Event";
    public string Icon => "📡";
    public string Color => "#7c3aed";
    public string Description => "Fires when a message arrives on a subscribed MQTT topic.";

    /// <summary>
    /// These setting names match the keys ListenAsync reads from config, where each value is read
    /// through ToString.
    /// </summary>
    public IEnumerable<SettingDefinition> Properties =>
    [
        new() { Name = "host",     Label = "Broker Host",    Type = "text",     Required = true, DefaultValue = "localhost" },
        new() { Name = "port",     Label = "Port",           Type = "number",   DefaultValue = "1883" },
        new() { Name = "topic",    Label = "Topic Filter",   Type = "text",     Required = true,  Placeholder = "sensors/#" },
        new() { Name = "username", Label = "Username",       Type = "text" },
        new() { Name = "password", Label = "Password",       Type = "password", IsSecret = true },
        new() { Name = "clientId", Label = "Client ID",      Type = "text",     Placeholder = "dalsavik-trigger" }
    ];

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object?> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var host     = config.GetValueOrDefault("host")?.ToString()     ?? "localhost";
        // A missing or non-numeric port falls back to 1883; for example, "abc" gives 1883.
        var port     = int.TryParse(config.GetValueOrDefault("port")?.ToString(), out var p) ? p : 1883;
        // Without a topic, the filter "#" subscribes to every topic.
        var topic    = config.GetValueOrDefault("topic")?.ToString()    ?? "#";
        var username = config.GetValueOrDefault("username")?.ToString();
        var password = config.GetValueOrDefault("password")?.ToString();
        // Without a configured id, each listen generates a fresh one, e.g. "dalsavik-" followed by
        // 32 hex digits.
        var clientId = config.GetValueOrDefault("clientId")?.ToString() ?? $"dalsavik-{Guid.NewGuid():N}";

        // Unbounded, so TryWrite in the receive handler fails only after completion; messages
        // queue up if the consumer is slow.
        var channel = Channel.CreateUnbounded<TriggerEvent>();

        var factory = new MqttClientFactory();
        using var mqttClient = factory.CreateMqttClient();

        // Both handlers are attached before connecting, so no message or disconnect after the
        // connection is missed.
        mqttClient.ApplicationMessageReceivedAsync += e =>
        {
            // Payload bytes are always decoded as UTF-8 text, whatever their content.
            var payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
            channel.Writer.TryWrite(new TriggerEvent
            {
                Payload = new
                {
                    topic   = e.ApplicationMessage.Topic,
                    payload = payload
                },
                TriggerTypeId = TypeId
            });
            return Task.CompletedTask;
        };

        // A lost connection ends the event stream with an error instead of leaving it open.
        mqttClient.DisconnectedAsync += e =>
        {
            channel.Writer.TryComplete(e.Exception ?? new InvalidOperationException(
                $"[MqttEventTrigger] MQTT connection lost ({e.Reason})."));
            return Task.CompletedTask;
        };

        var opts = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port)
            .WithClientId(clientId);

        // Credentials are sent only when a username is set; a password without a username is
        // ignored.
        if (!string.IsNullOrEmpty(username))
            opts = opts.WithCredentials(username, password);

        try
        {
            await mqttClient.ConnectAsync(opts.Build(), cancellationToken);
            await mqttClient.SubscribeAsync(topic, MqttQualityOfServiceLevel.AtMostOnce, cancellationToken);

            // Cancellation or a disconnect error ends this loop, and in either case the finally
            // block runs.
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
                yield return evt;
        }
        finally
        {
            // Completing the writer stops further events from being queued once the consumer has
            // stopped.
            channel.Writer.TryComplete();
            if (mqttClient.IsConnected)
                await mqttClient.DisconnectAsync(cancellationToken: CancellationToken.None);
        }
    }
}
