using Dalsavik.Api.Services.Zigbee;
using Dalsavik.Stubs.Zigbee2Mqtt;
using Dalsavik.Tests.Connectors;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Api;

/// <summary>Zigbee diagnostics (job 11) against stubs/Zigbee2Mqtt on the Api's embedded broker, on a port other than 1883.</summary>
[Collection("zigbee2mqtt")]
public sealed class ApiZigbeeTests
{
    [Fact]
    public async Task Zigbee_diagnostics_report_the_bridge_and_its_devices()
    {
        var mqttPort = LocalServer.FreePort();
        await using var api = await ApiHost.StartAsync($"Zigbee2Mqtt:MqttPort={mqttPort}", "Zigbee2Mqtt:MqttBindAddress=127.0.0.1");
        await api.App.Services.GetRequiredService<EmbeddedMqttBrokerService>().StartAsync();
        await using var z2m = await Zigbee2MqttStandIn.StartAsync("127.0.0.1", mqttPort, new Dictionary<string, string>
            { ["hall-lamp"] = "{\"state\":\"OFF\"}", ["door-sensor"] = "{\"contact\":true}" });
        var port = LocalServer.FreePort();
        await z2m.StartFrontendAsync(port);

        var diag = await api.JsonAsync(await api.Http.GetAsync($"/api/zigbee/diagnostics?z2mPort={port}"));
        Assert.Equal("ready", diag.GetProperty("hubState").GetString());
        Assert.False(diag.GetProperty("pairingActive").GetBoolean());
        Assert.Equal("stand-in", diag.GetProperty("technical").GetProperty("adapterType").GetString());
        Assert.Equal(2, diag.GetProperty("deviceCount").GetInt32());
    }
}
