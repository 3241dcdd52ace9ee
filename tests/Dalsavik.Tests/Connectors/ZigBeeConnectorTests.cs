using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.Zigbee2Mqtt;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>ZigBee nodes against the Debian mosquitto (127.0.0.1:1883) and the stubs/Zigbee2Mqtt bridge stand-in.</summary>
[Collection("zigbee2mqtt")] // the bridge stand-ins share the retained zigbee2mqtt/bridge/* topics on one broker
public class ZigBeeConnectorTests
{
    [Fact]
    public async Task Toggle_then_read_and_list_through_the_bridge_with_the_runtime_broker_host()
    {
        var lamp = $"lamp-{Guid.NewGuid():N}"[..13];
        await using var z2m = await Zigbee2MqttStandIn.StartAsync(DeviceMqttClient.Host, DeviceMqttClient.Port,
            new Dictionary<string, string> { [lamp] = "{\"state\":\"OFF\",\"brightness\":10}" });
        using var h = new EngineHarness();
        var broker = new Dictionary<string, object?> { ["mqttHost"] = DeviceMqttClient.Host, ["mqttPort"] = DeviceMqttClient.Port.ToString(), ["timeoutMs"] = "5000" };
        // The Runtime sets 060's bridge host (Runtime:MqttBrokerHost); a node without mqttHost must use it.
        // "0:0:0:0:0:0:0:1" is the IPv6 loopback that mosquitto also listens on, not one the resolver treats as local.
        MqttBrokerHostResolver.DefaultBridgeHost = "0:0:0:0:0:0:0:1";
        try
        {
            var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
                ("zigbee.sendCommand", new(broker) { ["deviceName"] = lamp, ["command"] = "toggle" }),
                ("zigbee.readSensor", new(broker) { ["deviceName"] = lamp, ["valueField"] = "state" }),
                ("zigbee.deviceList", new() { ["mqttPort"] = DeviceMqttClient.Port.ToString() })));

            Assert.Equal(WorkflowRunState.Completed, ctx.State);
            Assert.Equal($"zigbee2mqtt/{lamp}/set", ctx.Out("n1").GetProperty("topic").GetString());
            Assert.Equal("ON", ctx.Out("n2").GetProperty("value").GetString());
            var list = ctx.Out("n3");
            Assert.Contains(list.EnumerateArray(), d => d.GetProperty("friendly_name").GetString() == lamp);
        }
        finally { MqttBrokerHostResolver.DefaultBridgeHost = null; }
    }

    [Fact]
    public async Task Unknown_device_times_out_and_missing_name_fails()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("zigbee.readSensor", new()
            { ["mqttHost"] = DeviceMqttClient.Host, ["deviceName"] = $"ghost-{Guid.NewGuid():N}", ["timeoutMs"] = "500" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("Timeout: no message", ctx.ErrorMessage);
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("zigbee.sendCommand", new() { ["mqttHost"] = DeviceMqttClient.Host, ["command"] = "on" })));
        Assert.Contains("Device name is required", ctx.ErrorMessage);
    }
}
