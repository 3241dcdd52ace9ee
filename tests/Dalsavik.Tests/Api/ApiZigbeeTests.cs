using System.Net;
using System.Net.Sockets;
using Dalsavik.Stubs.Zigbee2Mqtt;

namespace Dalsavik.Tests.Api;

/// <summary>Zigbee diagnostics (job 11) against stubs/Zigbee2Mqtt on the Debian mosquitto (127.0.0.1:1883).</summary>
[Collection("zigbee2mqtt")]
public sealed class ApiZigbeeTests
{
    [Fact]
    public async Task Zigbee_diagnostics_report_the_bridge_and_its_devices()
    {
        // The bridge answers for exactly these two devices, which is why the assertion below
        // expects a deviceCount of 2.
        await using var z2m = await Zigbee2MqttStandIn.StartAsync("127.0.0.1", 1883, new Dictionary<string, string>
            { ["hall-lamp"] = "{\"state\":\"OFF\"}", ["door-sensor"] = "{\"contact\":true}" });
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await z2m.StartFrontendAsync(port);
        await using var api = await ApiHost.StartAsync();

        var diag = await api.JsonAsync(await api.Http.GetAsync($"/api/zigbee/diagnostics?z2mPort={port}"));
        Assert.Equal("ready", diag.GetProperty("hubState").GetString());
        Assert.False(diag.GetProperty("pairingActive").GetBoolean());
        Assert.Equal("stand-in", diag.GetProperty("technical").GetProperty("adapterType").GetString());
        Assert.Equal(2, diag.GetProperty("deviceCount").GetInt32());
    }
}
