/*
 * Listens on an MQTT broker for LoRaWAN uplink messages and streams each one to the caller as a
 * trigger event. ListenAsync reads its settings from the config dictionary and builds the uplink
 * topic through LoRaWanShared. It then connects, subscribes and yields events from an unbounded
 * channel. The message handler runs on the MQTT client's callbacks and writes into that channel. A
 * disconnect completes the channel with an error, and the finally block completes it and
 * disconnects when enumeration stops.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using MQTTnet.Protocol;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.LoRaWan;

public sealed class LoRaWanEventTrigger : ITrigger
{
    private static readonly ILogger _log = NullLogger.Instance;

    public string TypeId => "LoRaWanEventTrigger";
    public string Title => "LoRaWAN Uplink";
    public string? Icon => "📡";
    public string? Color => "#2563eb";
    public string? Description => "Fires when a TTN or ChirpStack uplink message arrives via MQTT.";

    /// <summary>
    /// Setting names here are the keys ListenAsync reads from config, and its fallback values match
    /// these defaults.
    /// </summary>
    public IEnumerable<SettingDefinition> Properties =>
    [
        new SettingDefinition
        {
            Name = "provider",
            Label = "Network Server",
            Type = "select",
            DefaultValue = "ttn",
            Options =
            [
                new() { Value = "ttn", Label = "The Things Network (TTN v3)" },
                new() { Value = "chirpstack", Label = "ChirpStack" }
            ]
        },
        new SettingDefinition { Name = "applicationId", Label = "Application ID", Type = "text", Required = true, Placeholder = "my-app" },
        new SettingDefinition { Name = "tenantId",      Label = "TTN Tenant ID",   Type = "text", DefaultValue = "ttn" },
        new SettingDefinition { Name = "topic",         Label = "Topic Override",  Type = "text", Placeholder = "Leave empty for default uplink topic" },
        new SettingDefinition { Name = "host",     Label = "MQTT Broker Host", Type = "text", Required = true, DefaultValue = "localhost" },
        new SettingDefinition { Name = "port",     Label = "Port",             Type = "number", DefaultValue = "1883" },
        new SettingDefinition { Name = "username", Label = "MQTT Username",    Type = "text", Placeholder = "app-id@tenant" },
        new SettingDefinition { Name = "password", Label = "MQTT Password / API Key", Type = "password", IsSecret = true },
        new SettingDefinition { Name = "useTls",   Label = "Use TLS",          Type = "toggle", DefaultValue = "false" },
        new SettingDefinition { Name = "clientId", Label = "Client ID",        Type = "text", Placeholder = "dalsavik-lorawan-trigger" },
    ];

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object?> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var provider   = config.GetValueOrDefault("provider")?.ToString() ?? "ttn";
        var appId      = config.GetValueOrDefault("applicationId")?.ToString();
        var tenantId   = config.GetValueOrDefault("tenantId")?.ToString() ?? "ttn";
        var topicOv    = config.GetValueOrDefault("topic")?.ToString();

        var host     = config.GetValueOrDefault("host")?.ToString() ?? "localhost";
        // A missing or non-numeric port falls back to 1883, so "abc" gives 1883.
        var port     = int.TryParse(config.GetValueOrDefault("port")?.ToString(), out var p) ? p : 1883;
        var username = config.GetValueOrDefault("username")?.ToString();
        var password = config.GetValueOrDefault("password")?.ToString();
        // TLS is on only when the value's string form is exactly "true".
        var useTls   = config.GetValueOrDefault("useTls")?.ToString() == "true";
        // When no client ID is set, a GUID in N format (32 hex digits, no dashes) gives each run
        // its own client identity.
        var clientId = config.GetValueOrDefault("clientId")?.ToString()
                       ?? $"dalsavik-lorawan-{Guid.NewGuid():N}";

        // Without an application ID the stream ends at once, with no connection and no events.
        if (string.IsNullOrWhiteSpace(appId)) yield break;

        // For TTN an empty username becomes appId@tenantId, so "my-app" and tenant "ttn" give
        // "my-app@ttn".
        if (string.IsNullOrWhiteSpace(username) && provider == "ttn")
            username = $"{appId}@{tenantId}";

        var subTopic = LoRaWanShared.BuildUplinkTopic(provider, appId, tenantId, topicOv);

        // The unbounded channel lets the MQTT callback hand off events without waiting for the
        // consumer.
        var channel = Channel.CreateUnbounded<TriggerEvent>();

        var handler = (MqttApplicationMessageReceivedEventArgs e) =>
        {
            // When the payload is not valid JSON, parsedPayload stays the raw string.
            var payload = e.ApplicationMessage.ConvertPayloadToString() ?? string.Empty;
            object parsedPayload = payload;
            JsonElement? rootOpt = null;

            try
            {
                using var doc = JsonDocument.Parse(payload);
                // Clone is required because the document is disposed at the end of this block, and
                // its root element would be unusable after that.
                rootOpt = doc.RootElement.Clone();
                parsedPayload = rootOpt.Value;
            }
            catch (JsonException ex) { _log.LogDebug(ex, "[LoRaWanEventTrigger] Payload is not JSON — keeping raw string."); }

            LoRaWanUplink? uplink = null;
            // Only JSON payloads are tried as uplinks, and a failed parse falls back to the
            // generic topic/body shape.
            if (rootOpt.HasValue)
            {
                try   { uplink = LoRaWanShared.ParseUplink(provider, rootOpt.Value); }
                catch (Exception ex) { _log.LogDebug(ex, "[LoRaWanEventTrigger] Uplink parse failed for provider '{Provider}'.", provider); }
            }

            // TryWrite returns false once the channel is completed, so messages that arrive after
            // that are dropped.
            channel.Writer.TryWrite(new TriggerEvent
            {
                TriggerTypeId = TypeId,
                Payload       = uplink is not null
                    ? LoRaWanShared.UplinkToOutput(uplink)
                    : new
                    {
                        topic      = e.ApplicationMessage.Topic,
                        body       = parsedPayload,
                        rawPayload = payload,
                        receivedAt = DateTime.UtcNow
                    }
            });
            return Task.CompletedTask;
        };

        // The using declaration disposes the client after the finally block has run.
        using var mqttClient = new MqttClientFactory().CreateMqttClient();

        try
        {
            mqttClient.ApplicationMessageReceivedAsync += handler;
            // A lost connection ends the event stream with an error instead of leaving it open.
            mqttClient.DisconnectedAsync += e =>
            {
                channel.Writer.TryComplete(e.Exception ?? new InvalidOperationException(
                    $"[LoRaWanEventTrigger] MQTT connection lost ({e.Reason})."));
                return Task.CompletedTask;
            };

            var opts = new MqttClientOptionsBuilder()
                .WithTcpServer(host, port)
                .WithClientId(clientId);

            if (useTls)
                opts = opts.WithTlsOptions(o => o.UseTls());

            if (!string.IsNullOrEmpty(username))
                opts = opts.WithCredentials(username, password);

            // Connect and subscribe both observe the caller's token. QoS AtMostOnce means the
            // broker does not redeliver lost messages.
            await mqttClient.ConnectAsync(opts.Build(), cancellationToken);
            await mqttClient.SubscribeAsync(subTopic, MqttQualityOfServiceLevel.AtMostOnce, cancellationToken);

            // ReadAllAsync ends when the channel is completed. If the disconnect handler completed
            // it with an exception, that exception surfaces to the caller here.
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
                yield return evt;
        }
        finally
        {
            // Completing the channel here makes any later handler writes fail quietly. The
            // disconnect uses CancellationToken.None so it still runs when the caller's token is
            // already cancelled.
            channel.Writer.TryComplete();
            if (mqttClient.IsConnected)
                await mqttClient.DisconnectAsync(cancellationToken: CancellationToken.None);
        }
    }
}
