using MQTTnet;

namespace Dalsavik.Tests.Connectors;

/// <summary>A plain MQTTnet client on the Debian mosquitto at 127.0.0.1:1883, to play the device side.</summary>
internal sealed class DeviceMqttClient : IAsyncDisposable
{
    public const string Host = "127.0.0.1";
    public const int Port = 1883;
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    private readonly List<MqttApplicationMessage> _received = new();

    public static async Task<DeviceMqttClient> ConnectAsync(params string[] subscribe)
    {
        var m = new DeviceMqttClient();
        // The handler is attached before connecting and subscribing so no early message is lost.
        // It is locked because MQTTnet raises it on its own thread while NextAsync reads the list.
        m._client.ApplicationMessageReceivedAsync += e => { lock (m._received) m._received.Add(e.ApplicationMessage); return Task.CompletedTask; };
        // Each client gets a unique id, because the broker disconnects an existing session when a
        // second client connects with the same id.
        await m._client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(Host, Port).WithClientId($"device-{Guid.NewGuid():N}").Build());
        foreach (var t in subscribe) await m._client.SubscribeAsync(t);
        return m;
    }

    public Task PublishAsync(string topic, string payload) =>
        _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build());

    /// <summary>The first message received on a topic, waiting at most 5 s.</summary>
    public async Task<(string Topic, string Payload)?> NextAsync(Func<string, bool> topic)
    {
        // 50 polls of 100 ms give the 5 s limit.
        for (var i = 0; i < 50; i++)
        {
            lock (_received)
                if (_received.FirstOrDefault(m => topic(m.Topic)) is { } m) { _received.Remove(m); return (m.Topic, m.ConvertPayloadToString()); }
            await Task.Delay(100);
        }
        return null;
    }

    /// <summary>
    /// DisconnectAsync is only called when connected, so disposing after a failed connect still
    /// releases the client.
    /// </summary>
    public async ValueTask DisposeAsync() { if (_client.IsConnected) await _client.DisconnectAsync(); _client.Dispose(); }
}
