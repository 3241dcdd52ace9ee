using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.TtnLoRaWan;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>LoRaWAN against the Debian mosquitto (127.0.0.1:1883) and the stubs/TtnLoRaWan application server.</summary>
public class LoRaWanConnectorTests
{
    private static string TtnUplink(string dev, string frm) => JsonSerializer.Serialize(new
    {
        end_device_ids = new { device_id = dev, dev_eui = "70B3D57ED0000001", application_ids = new { application_id = "farm" } },
        received_at = "2026-01-01T00:00:00Z",
        uplink_message = new { f_port = 2, frm_payload = frm, rx_metadata = new[] { new { rssi = -71.0, snr = 9.5 } } },
    });

    [Fact]
    public async Task Uplink_on_mqtt_starts_a_run_that_queues_a_ttn_http_downlink()
    {
        var app = $"farm{Guid.NewGuid():N}"[..12];
        await using var ttn = await TtnApplicationServer.StartAsync("NNSXS.key");
        await using var device = await DeviceMqttClient.ConnectAsync();
        using var h = new EngineHarness();
        var graph = JsonSerializer.Serialize(new
        {
            nodes = new object[]
            {
                new { id = "up", position = new { x = 0, y = 0 }, data = new { nodeType = "trigger.lorawan", label = "up",
                    settings = new { applicationId = app, host = DeviceMqttClient.Host, port = DeviceMqttClient.Port } } },
                new { id = "down", position = new { x = 200, y = 0 }, data = new { nodeType = "lorawan.downlink", label = "down",
                    settings = new { applicationId = app, deviceId = "{{deviceId}}", payload = "{{frmPayload}}", fPort = "3", apiKey = "NNSXS.key", clusterHost = ttn.BaseUrl } } },
            },
            edges = new[] { new { id = "e0", source = "up", target = "down" } },
        });

        var ctx = await h.RunFromTriggerAsync(graph, TimeSpan.FromSeconds(10),
            () => device.PublishAsync($"v3/{app}@ttn/devices/sensor-7/up", TtnUplink("sensor-7", "AQID")));

        Assert.NotNull(ctx);
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(-71.0, ctx.Out("up").GetProperty("rssi").GetDouble());
        var queued = Assert.Single(ttn.Queue(app, "sensor-7"));
        Assert.Equal("AQID", queued.GetProperty("frm_payload").GetString());
        Assert.Equal(3, queued.GetProperty("f_port").GetInt32());
    }

    [Fact]
    public async Task Decoded_chirpstack_uplink_is_answered_by_an_mqtt_downlink()
    {
        var app = Guid.NewGuid().ToString("N")[..8];
        await using var gateway = await DeviceMqttClient.ConnectAsync($"application/{app}/device/+/command/down");
        using var h = new EngineHarness();
        var uplink = new { deviceInfo = new { devEui = "a1b2c3d4e5f60708", deviceName = "valve", applicationId = app }, fPort = 5, data = "AAE=" };
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("lorawan.decode", new()),
            ("lorawan.downlink", new() { ["provider"] = "chirpstack", ["transport"] = "mqtt", ["applicationId"] = app, ["devEui"] = "{{devEui}}",
                ["host"] = DeviceMqttClient.Host, ["port"] = DeviceMqttClient.Port.ToString(), ["payload"] = "ff00", ["payloadEncoding"] = "hex", ["fPort"] = "{{fPort}}" })),
            uplink);

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("valve", ctx.Out("n1").GetProperty("deviceId").GetString());
        var msg = await gateway.NextAsync(t => t.EndsWith("/command/down"));
        Assert.NotNull(msg);
        Assert.Equal($"application/{app}/device/a1b2c3d4e5f60708/command/down", msg.Value.Topic);
        var body = JsonDocument.Parse(msg.Value.Payload).RootElement;
        Assert.Equal("/wA=", body.GetProperty("data").GetString());
        Assert.Equal(5, body.GetProperty("fPort").GetInt32());
    }

    [Fact]
    public async Task Rejected_api_key_and_missing_application_fail()
    {
        await using var ttn = await TtnApplicationServer.StartAsync("right");
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("lorawan.downlink", new()
            { ["applicationId"] = "farm", ["deviceId"] = "d1", ["payload"] = "AQ==", ["apiKey"] = "wrong", ["clusterHost"] = ttn.BaseUrl })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Empty(ttn.Queue("farm", "d1"));
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("lorawan.downlink", new() { ["deviceId"] = "d1", ["payload"] = "AQ==" })));
        Assert.Contains("Application ID is required", ctx.ErrorMessage);
    }
}
