using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MQTTnet;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Subscribes to "#" on the broker (options.MqttBroker, default 127.0.0.1) for mqtt.listenSeconds
/// and reports one device per topic prefix (the topic without its last level).
/// </summary>
public sealed class MqttDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<MqttDiscoveryProbe> _log;

    public MqttDiscoveryProbe(ILogger<MqttDiscoveryProbe> log) => _log = log;

    public string Protocol => "mqtt";
    public string DisplayName => "MQTT";
    public string Icon => "📨";
    public string BadgeColor => "bg-purple-100 text-purple-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor { Key = "mqtt.listenSeconds", Label = "Listen duration (seconds)", Type = "number", Default = "5" },
    };

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        var broker = string.IsNullOrWhiteSpace(options.MqttBroker) ? "127.0.0.1" : options.MqttBroker;
        var port = options.MqttPort > 0 ? options.MqttPort : 1883;
        // A non-numeric listen duration falls back to 5 seconds.
        var seconds = int.TryParse(options.ExtraOptions.GetValueOrDefault("mqtt.listenSeconds"), out var s) ? s : 5;

        using var client = new MqttClientFactory().CreateMqttClient();
        try
        {
            // A fresh client id per run keeps two probes from taking over each other's session. A
            // clean session leaves no subscription behind on the broker.
            await client.ConnectAsync(new MqttClientOptionsBuilder()
                .WithTcpServer(broker, port)
                .WithClientId("dalsavik-mqtt-disc-" + Guid.NewGuid().ToString("N"))
                .WithCleanSession(true)
                .Build(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogInformation("[MqttProbe] Broker {Broker}:{Port} unreachable: {Msg}", broker, port, ex.Message);
            return;
        }

        // Each prefix is reported once. TryAdd decides that even if messages arrive on several
        // threads.
        var seen = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        client.ApplicationMessageReceivedAsync += e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var cut = topic.LastIndexOf('/');
            // "a/b/c" gives "a/b". A topic with no slash, or only a leading one ("/x"), is kept
            // whole.
            var prefix = cut > 0 ? topic[..cut] : topic;
            // Topics starting with '$' (broker system topics) are never reported.
            if (!prefix.StartsWith('$') && seen.TryAdd(prefix, 0))
            {
                onFound(new DiscoveredDevice
                {
                    DiscoveryKey = $"mqtt:{broker}:{prefix}",
                    Protocol = "mqtt",
                    Address = prefix,
                    FriendlyName = prefix,
                    SuggestedConnectorId = "mqtt",
                    Metadata = new Dictionary<string, string>
                    {
                        ["broker"] = broker,
                        ["port"] = port.ToString(),
                        ["topicPrefix"] = prefix,
                        ["sampleTopic"] = topic,
                    },
                });
            }

            return Task.CompletedTask;
        };

        try
        {
            await client.SubscribeAsync("#", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, ct).ConfigureAwait(false);
            // Listening time is clamped to 1..TimeoutSeconds (at least 1). For example, 10 s with
            // a 5 s timeout listens 5 s.
            await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(seconds, 1, Math.Max(options.TimeoutSeconds, 1))), ct).ConfigureAwait(false);
        }
        finally
        {
            // Disconnect takes no token so it still runs after cancellation. Errors while closing
            // are ignored.
            try { await client.DisconnectAsync(); } catch { /* closing */ }
        }

        _log.LogInformation("[MqttProbe] Found {Count} topic prefix(es) on {Broker}.", seen.Count, broker);
    }
}
