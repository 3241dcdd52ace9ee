/*
 * Builds MQTT client options from a broker host, port and node settings.
 */
using System.Net.Sockets;
using MQTTnet;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ZigBee;

internal static class ZigBeeOptions
{
    internal static MqttClientOptions Build(Dictionary<string, object> s, string host, int port)
    {
        // A new GUID per call gives every connection a distinct client id, so concurrent
        // executions do not displace one another at the broker.
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port, AddressFamily.Unspecified)
            .WithClientId($"dalsavik-zigbee-{Guid.NewGuid():N}");

        string? user = s.GetValueOrDefault("mqttUser")?.ToString();
        string? pass = s.GetValueOrDefault("mqttPass")?.ToString();
        // Credentials are added only for a non-empty mqttUser.
        if (!string.IsNullOrEmpty(user))
            builder = builder.WithCredentials(user, pass);

        return builder.Build();
    }
}
