// Stand-in for zigbee2mqtt (the bridge and its paired devices), used by the ZigBee connector (040).
// Connects to a real MQTT broker (Debian mosquitto) and keeps per-device state:
//   zigbee2mqtt/{dev}/set                  -> merges the JSON into the state ("TOGGLE" flips ON/OFF), publishes zigbee2mqtt/{dev}
//   zigbee2mqtt/{dev}/get                  -> publishes the current state on zigbee2mqtt/{dev}
//   zigbee2mqtt/bridge/request/devices/get -> publishes the device list on zigbee2mqtt/bridge/devices
// On start it publishes, retained, zigbee2mqtt/bridge/info and the device list on zigbee2mqtt/bridge/devices
// (cleared again on dispose), as the diagnostics of the Api (094) read them.
// Devices it does not know get no answer, as with a real bridge.
// StartFrontendAsync adds the HTTP frontend paths the Hospitality sensors (053) read:
//   GET /                    -> a page listing the devices
//   GET /api/devices/{dev}   -> the device state        GET /api/mqtt/last/{dev} -> last payload seen on zigbee2mqtt/{dev}
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using MQTTnet;

namespace Dalsavik.Stubs.Zigbee2Mqtt;

public sealed class Zigbee2MqttStandIn : IAsyncDisposable
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    public ConcurrentDictionary<string, JsonObject> Devices { get; } = new();
    private readonly ConcurrentDictionary<string, string> _last = new();
    private WebApplication? _frontend;

    /// <summary>Serves the frontend on 127.0.0.1:<paramref name="port"/> (zigbee2mqtt's default is 8080).</summary>
    public async Task StartFrontendAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _frontend = builder.Build();
        _frontend.MapGet("/", () => Results.Content(
            "<html><body><h1>zigbee2mqtt</h1><ul>" + string.Concat(Devices.Keys.Order().Select(d => $"<li>{System.Net.WebUtility.HtmlEncode(d)}</li>")) + "</ul></body></html>", "text/html"));
        _frontend.MapGet("/api/devices/{dev}", (string dev) =>
        {
            if (!Devices.TryGetValue(dev, out var state)) return Results.NotFound();
            lock (state) return Results.Text(state.ToJsonString(), "application/json");
        });
        _frontend.MapGet("/api/mqtt/last/{dev}", (string dev) =>
            _last.TryGetValue(dev, out var payload) ? Results.Text(payload, "application/json") : Results.NotFound());
        await _frontend.StartAsync();
    }

    public static async Task<Zigbee2MqttStandIn> StartAsync(string host, int port, IDictionary<string, string> devices)
    {
        var z = new Zigbee2MqttStandIn();
        foreach (var (name, stateJson) in devices) z.Devices[name] = JsonNode.Parse(stateJson)!.AsObject();
        z._client.ApplicationMessageReceivedAsync += e => z.OnMessageAsync(e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString());
        await z._client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(host, port).WithClientId($"z2m-standin-{Guid.NewGuid():N}").Build());
        await z._client.SubscribeAsync("zigbee2mqtt/#");
        var info = new { version = typeof(Zigbee2MqttStandIn).Assembly.GetName().Version?.ToString(), permit_join = false,
            coordinator = new { type = "stand-in", ieee_address = "0x00124b0000000000" } };
        await z.PublishAsync("zigbee2mqtt/bridge/info", JsonSerializer.Serialize(info), retain: true);
        await z.PublishAsync("zigbee2mqtt/bridge/devices", z.DeviceListJson(), retain: true);
        return z;
    }

    private async Task OnMessageAsync(string topic, string payload)
    {
        if (topic == "zigbee2mqtt/bridge/request/devices/get")
        {
            await PublishAsync("zigbee2mqtt/bridge/devices", DeviceListJson(), retain: true);
            return;
        }
        var parts = topic.Split('/');
        if (parts.Length == 2) _last[parts[1]] = payload;
        if (parts.Length != 3 || !Devices.TryGetValue(parts[1], out var state)) return;
        if (parts[2] == "set")
        {
            lock (state)
                foreach (var (key, value) in JsonNode.Parse(payload)!.AsObject())
                    state[key] = key == "state" && value?.GetValue<string>() == "TOGGLE"
                        ? (state["state"]?.GetValue<string>() == "ON" ? "OFF" : "ON")
                        : value?.DeepClone();
        }
        else if (parts[2] != "get") return;
        string json;
        lock (state) json = state.ToJsonString();
        await PublishAsync($"zigbee2mqtt/{parts[1]}", json);
    }

    private string DeviceListJson() => JsonSerializer.Serialize(Devices.Keys.Order().Select((name, i) => new
    {
        ieee_address = $"0x00124b00{i + 1:x8}", friendly_name = name, type = "EndDevice",
        supported = true, definition = new { exposes = Devices[name].Select(kv => kv.Key).ToArray() },
    }));

    private Task PublishAsync(string topic, string payload, bool retain = false) =>
        _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(retain).Build());

    public async ValueTask DisposeAsync()
    {
        if (_frontend is not null) { await _frontend.StopAsync(); await _frontend.DisposeAsync(); }
        if (_client.IsConnected)
        {
            // An empty retained message clears the retained bridge state for the next subscriber.
            await PublishAsync("zigbee2mqtt/bridge/info", "", retain: true);
            await PublishAsync("zigbee2mqtt/bridge/devices", "", retain: true);
            await _client.DisconnectAsync();
        }
        _client.Dispose();
    }
}
