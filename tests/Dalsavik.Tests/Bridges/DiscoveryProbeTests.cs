using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dalsavik.Connector.Discovery;
using Dalsavik.Core.Discovery;
using Dalsavik.Stubs.DiscoveryDevices;
using Dalsavik.Stubs.HttpEcho;
using Dalsavik.Stubs.MatterPeer;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;

namespace Dalsavik.Tests.Bridges;

/// <summary>The other 093 probes, each against its loopback stand-in (mosquitto and coap-server for MQTT and CoAP).</summary>
[Collection("BACnet client port")]
public class DiscoveryProbeTests
{
    /// <summary>
    /// Cancellation is swallowed so the caller gets whatever was found before the deadline. The
    /// lock guards against the probe calling back from several threads.
    /// </summary>
    private static async Task<List<DiscoveredDevice>> ProbeAsync(IDiscoveryProbe probe, DiscoveryOptions options, int maxSeconds = 15)
    {
        var found = new List<DiscoveredDevice>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(maxSeconds));
        try { await probe.ProbeAsync(options, d => { lock (found) found.Add(d); }, cts.Token); }
        catch (OperationCanceledException) { }
        return found;
    }

    private static int FreePort(SocketType type)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task Mqtt_probe_reports_topic_prefixes_seen_on_mosquitto()
    {
        // A per-run GUID keeps retained messages from earlier runs or other tests off this topic.
        var topic = $"dalsavik-probe-{Guid.NewGuid():N}/plug1";
        using (var publisher = new MqttClientFactory().CreateMqttClient())
        {
            await publisher.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).Build());
            // The message is retained, so the probe sees it on subscribe even though it was
            // published before the probe connected.
            await publisher.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic + "/state").WithPayload("on").WithRetainFlag().Build());
            var found = await ProbeAsync(new MqttDiscoveryProbe(NullLogger<MqttDiscoveryProbe>.Instance), new DiscoveryOptions
            {
                MqttBroker = "127.0.0.1", MqttPort = 1883, ExtraOptions = new() { ["mqtt.listenSeconds"] = "1" },
            });
            // In MQTT, an empty retained payload clears the retained message, so the topic is not
            // left on the shared broker.
            await publisher.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic + "/state").WithPayload(Array.Empty<byte>()).WithRetainFlag().Build());

            // The probe reports the topic prefix, so the address is the topic without its /state
            // suffix.
            var device = Assert.Single(found, d => d.Address == topic);
            Assert.Equal("127.0.0.1", device.Metadata["broker"]);
        }
    }

    [Fact]
    public async Task Mdns_ssdp_and_http_probes_find_their_stand_ins()
    {
        int mdnsPort = FreePort(SocketType.Dgram);
        using var peer = new MatterPeer("dalsavik-mdns", mdnsPort, new Dictionary<string, string> { ["DN"] = "Lamp" });
        using var ssdp = new SsdpResponder("Linux/6 UPnP/1.0 Dalsavik/1", "uuid:dalsavik-tv::upnp:rootdevice", "http://127.0.0.1:49152/desc.xml");
        await using var http = await HttpEchoServer.StartAsync();
        var httpPort = new Uri(http.BaseUrl).Port;

        var mdns = await ProbeAsync(new MdnsDiscoveryProbe(NullLogger<MdnsDiscoveryProbe>.Instance), new DiscoveryOptions
        {
            ExtraOptions = new() { ["mdns.port"] = mdnsPort.ToString(), ["mdns.serviceTypes"] = "_matterc._udp", ["mdns.listenSeconds"] = "1" },
        });
        var upnp = await ProbeAsync(new SsdpDiscoveryProbe(NullLogger<SsdpDiscoveryProbe>.Instance), new DiscoveryOptions
        {
            ExtraOptions = new() { ["ssdp.address"] = "127.0.0.1", ["ssdp.port"] = ssdp.Port.ToString(), ["ssdp.listenSeconds"] = "1" },
        });
        var web = await ProbeAsync(new HttpDiscoveryProbe(), new DiscoveryOptions { HttpSubnet = "127.0.0.1/32", HttpPort = httpPort });

        var service = Assert.Single(mdns);
        Assert.Equal($"127.0.0.1:{peer.UdpPort}", service.Address);
        Assert.Equal("Lamp", service.Metadata["DN"]);
        var upnpDevice = Assert.Single(upnp);
        Assert.Equal("127.0.0.1:49152", upnpDevice.Address);
        Assert.Equal("uuid:dalsavik-tv::upnp:rootdevice", upnpDevice.Metadata["USN"]);
        Assert.Equal($"127.0.0.1:{httpPort}", Assert.Single(web).Address);
    }

    [Fact]
    public async Task Coap_bacnet_tuya_and_printer_probes_find_their_stand_ins()
    {
        int coapPort = FreePort(SocketType.Dgram), bacnetPort = FreePort(SocketType.Dgram), tuyaPort = FreePort(SocketType.Dgram);
        using var coap = Process.Start(new ProcessStartInfo("coap-server-notls", $"-A 127.0.0.1 -p {coapPort}") { RedirectStandardError = true })!;
        using var bacnet = new BacnetDevice(bacnetPort, deviceId: 1234, vendorId: 260);
        using var printer = new RawPrinter("DATAMAX I-4208");
        try
        {
            // This 300 ms delay gives the coap-server process time to bind before it is probed.
            await Task.Delay(300);
            var coapFound = await ProbeAsync(new CoapDiscoveryProbe(), new DiscoveryOptions
            {
                ExtraOptions = new() { ["coap.host"] = "127.0.0.1", ["coap.port"] = coapPort.ToString() },
            });
            var bacnetFound = await ProbeAsync(new BacnetDiscoveryProbe(NullLogger<BacnetDiscoveryProbe>.Instance), new DiscoveryOptions
            {
                TimeoutSeconds = 2, ExtraOptions = new() { ["bacnet.port"] = bacnetPort.ToString(), ["bacnet.listenSeconds"] = "2" },
            });
            // The Tuya probe is started but not awaited, so it is listening before the single
            // beacon is sent.
            var tuyaProbe = ProbeAsync(new TuyaUdpDiscoveryProbe(NullLogger<TuyaUdpDiscoveryProbe>.Instance), new DiscoveryOptions
            {
                ExtraOptions = new() { ["tuya.ports"] = tuyaPort.ToString(), ["tuya.listenSeconds"] = "3" },
            });
            // The beacon goes out once; the listen window leaves room for a busy machine.
            await Task.Delay(300);
            await TuyaBeacon.SendAsync(tuyaPort, "bf1234567890abcdef", "keyplug");
            var tuyaFound = await tuyaProbe;
            var printers = await ProbeAsync(new PrinterDiscoveryProbe(NullLogger<PrinterDiscoveryProbe>.Instance), new DiscoveryOptions
            {
                ExtraOptions = new() { ["printer.subnet"] = "127.0.0.1/32", ["printer.port"] = printer.Port.ToString() },
            });

            Assert.Equal($"127.0.0.1:{coapPort}", Assert.Single(coapFound).Address);
            var device = Assert.Single(bacnetFound);
            Assert.Equal("1234", device.Metadata["deviceId"]);
            Assert.Equal("260", device.Metadata["vendorId"]);
            var tuya = Assert.Single(tuyaFound);
            Assert.Equal("bf1234567890abcdef", tuya.Metadata["gwId"]);
            Assert.Equal("127.0.0.1", tuya.Address);
            Assert.Equal("DATAMAX I-4208", Assert.Single(printers).FriendlyName);
        }
        finally
        {
            // The finally block kills the external coap-server even when an assertion fails, so it
            // does not outlive the test.
            coap.Kill();
        }
    }

    [Fact]
    public async Task Bluetooth_probe_reports_the_adapter_unavailable()
    {
        var sw = Stopwatch.StartNew();
        // The 1 s deadline comes from the helper's cancellation. The test expects no device.
        var found = await ProbeAsync(new BleDiscoveryProbe(NullLogger<BleDiscoveryProbe>.Instance), new DiscoveryOptions(), maxSeconds: 1);
        Assert.Empty(found);
        // The probe is expected to run until close to the 1 s cancellation rather than return at
        // once. 0.9 s leaves margin for timer resolution.
        Assert.True(sw.Elapsed >= TimeSpan.FromSeconds(0.9));
    }
}
